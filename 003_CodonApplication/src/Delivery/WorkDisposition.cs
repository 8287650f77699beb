namespace Codon.Application.Delivery;

/// <summary>
/// What becomes of a worker's in-flight jobs when its record disappears — by revocation or
/// renewal — and no chance to follow through before capacity returns:
/// <list type="bullet">
/// <item>
///   <term>Requeue</term>
///   <description>
///     Each job returns to the back of the queue as new work. The worker is presumed dead, so its
///     jobs are gone too; the next claim re-provisions onto the run's persisted branch and commits
///     keep landing on it — the same re-provisioning path jobs run against after their own
///     failures. No parked review decision survives: a job mid-approval re-claims and re-runs its
///     review, because the decision (which lived on the deleted node) has nothing to settle.
///   </description>
/// </item>
/// <item>
///   <term>Cancel</term>
///   <description>
///     Each job goes terminal as cancelled — the engineer's deliberate-stop path, available for
///     driving work down before a deliberate revocation rather than betting on the in-flight run
///     ending before the cut. A parked review decision reads as rejected, which ends that
///     attempt's run the moment the token dies.
///   </description>
/// </item>
/// </list>
/// </summary>
public enum WorkDisposition
{
    /// <summary>Disposition by returning the work to the queue as new jobs.</summary>
    Requeue,

    /// <summary>Disposition by cancelling the jobs (terminal).</summary>
    Cancel,
}
