using Codon.Worker.Contracts;

namespace Codon.Worker;

/// <summary>
/// The worker's side of one gateway stream as its readers see it: the next server message, and the
/// replies that settle requests this worker is waiting on.
/// </summary>
public interface IWorkerGateway
{
    /// <summary>The message the last successful <see cref="ReadNextAsync"/> moved to.</summary>
    ServerMessage CurrentMessage { get; }

    /// <summary>Moves to the next server message; false when the server closed the stream.</summary>
    Task<bool> ReadNextAsync(CancellationToken cancellationToken);

    /// <summary>Settles the request waiting on <paramref name="requestId"/> with the server's answer.</summary>
    void Complete(string requestId, string message);

    /// <summary>Settles the approval question waiting on <paramref name="requestId"/>.</summary>
    void CompleteApproval(string requestId, bool approved, string answeredBy);

    /// <summary>Sends an approval request and waits for the decision on <paramref name="requestId"/>.</summary>
    Task<ApprovalDecision> RequestApprovalAsync(WorkerMessage message, string requestId, CancellationToken cancellationToken);
}

/// <summary>The answer to an approval question and who gave it (empty or null when nobody is named).</summary>
public sealed record ApprovalDecision(bool Approved, string? AnsweredBy);
