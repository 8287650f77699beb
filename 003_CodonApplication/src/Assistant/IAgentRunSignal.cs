using Codon.Domain.Assistant;

namespace Codon.Application.Assistant;

/// <summary>
/// In-process wake-up bell for the assistant executor: the post-commit delegate of a
/// just-queued-run accept rings it with the new run, and the executor blocks on
/// <see cref="ReadAllAsync"/> instead of polling the queue on a timer.
/// </summary>
/// <remarks>
/// A bare bell, not a work queue — the run itself is durable state, and the executor's loop is
/// the single consumer. Coalescing is deliberate: the executor sweeps the queue per wake-up, so
/// a signal rung while one is already pending adds nothing. <see cref="ReadAllAsync"/> ENDS at
/// cancellation rather than throwing (it is an iterator, and OperationCanceledException escaping
/// one surfaces at the `await foreach` site whether or not the token was already cancelled when
/// the exit surfaces).
/// </remarks>
public interface IAgentRunSignal
{
    /// <summary>
    /// Repeated signals coalesce, because the executor sweeps the whole queue on each wake-up. Ring
    /// only after the run's commit, so the sweep can read the run.
    /// </summary>
    void Signal(AgentRunId runId);
    IAsyncEnumerable<AgentRunId> ReadAllAsync(CancellationToken cancellationToken);
}
