using Codon.Contracts.Delivery;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Process-local, non-durable record of why running work is waiting — the board's live line for a
/// paused run and for its running jobs. Never written or published from a request path: the pass
/// that starts each job computes the jobs it holds out back, and the ambient reconcile computes
/// the rest from the pool ledger and the capability picture; both funnel their results here and
/// the next board materialisation reads them. The board rebuilds from events; paused state lives
/// only on the run, and the queue depth stays query-derived — a restart empties this map, and the
/// next pass or reconcile recomputes it. Reasons are inputs to the line, never facts: the job's
/// shared activity badge answers about the job, and a reason never loops back into such an answer.
/// Only the api process holds it — the worker has no such surface to serve.
/// </summary>
public interface IJobWaitReasons
{
    /// <summary>
    /// Both badge answers arrive atomically: the run's verdict is passed with exactly the jobs
    /// that still hold a reason, so two concurrent writers (the pass after a planning persist,
    /// the ambient reconcile) can never interleave into a run that reads Paused beside jobs
    /// that read Waiting while genuinely-held jobs are briefly absent.
    /// </summary>
    bool SetForRun(DevelopmentRunId runId, WaitingReason runReason, IReadOnlyDictionary<Guid, WaitingReason> jobReasons);
    /// <summary>
    /// Drops every run missing from runningRuns, so pass the full set of running runs. Any run left
    /// out loses its reasons.
    /// </summary>
    void RemoveGone(IReadOnlyCollection<DevelopmentRunId> runningRuns);
    WaitingReason RunReason(DevelopmentRunId runId);
    /// <summary>
    /// Read-only lookups for the board, answered from process memory. After a restart they hold
    /// nothing until the next pass or reconcile writes again.
    /// </summary>
    WaitingReason JobReason(DevelopmentRunId runId, Guid jobId);
}
