namespace Codon.Application.Delivery;

/// <summary>
/// Why a run's remote slot has no job in flight, judged against the connected workers at signal
/// time — connected rather than enrolled (a wedged worker that pings but can't execute counts):
/// <list type="bullet">
/// <item><description><see cref="NoWorkersConnected"/> — the queue is frozen: nothing to dequeue.</description></item>
/// <item><description><see cref="NoCapableWorker"/> — a connected worker's capability set cannot run this job.</description></item>
/// <item><description><see cref="NoFreeCapacity"/> — every capable worker is full. Declaring a run's minimum-worker count is the remediation.</description></item>
/// </list>
/// <c>NoCapableWorker</c> outranks <c>NoFreeCapacity</c> — an idle incapable worker isn't spare
/// capacity — while incapable busy workers don't, and a run stuck on a job keeps reading Running.
/// A periodic, run-scoped re-signal keeps the reason tracking the truth as workers come and go.
/// </summary>
public enum WorkerShortage
{
    /// <summary>
    /// With no connected worker there is nothing to judge capability or capacity against.
    /// NoCapableWorker outranks NoFreeCapacity, because an idle incapable worker is not spare
    /// capacity.
    /// </summary>
    NoWorkersConnected,
    NoCapableWorker,
    NoFreeCapacity,
}
