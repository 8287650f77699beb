using Codon.Domain.Assistant;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

/// <summary>
/// Correlates engineer answers with Copilot <c>ask_user</c> calls. The Copilot request timeout
/// is deliberately disabled until after the question future completes or is abandoned.
/// </summary>
public interface IAssistantQuestionCoordinator
{
    /// <summary>Registers before the prompt becomes visible and keeps the SDK request pending until
    /// an answer arrives or the supplied invocation token is cancelled.</summary>
    /// <param name="projectId">Trusted from the agents' asynchronous call scope, never from tool input.</param>
    Task<string> WaitForAnswerAsync(AgentRunId runId, ProjectId projectId, string questionId, CancellationToken cancellationToken);

    /// <summary>Delivers the first answer; redelivery is idempotent and wrong-run/missing returns false.</summary>
    bool TryAnswer(AgentRunId runId, string questionId, string answersJson);

    /// <summary>Releases a pending question after disconnect/cancellation.</summary>
    void Abandon(AgentRunId runId);

    /// <summary>Whether the project has an unanswered question pending — how the run limits
    /// tell an engineer-parked run (lifetime clock stopped) from a silently hanging one.</summary>
    bool HasPendingQuestion(ProjectId projectId);
}
