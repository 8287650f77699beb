namespace Codon.Application.Delivery;

/// <summary>
/// The outcome of the pre-QA gate over a run's items. One aggregate decision for the whole wave
/// set rather than one per running job: a single wave has already fanned out its jobs in parallel,
/// so gating starts on the wave's outcome, not on each job's own review.
/// </summary>
public enum DevelopingGateDecision
{
    /// <summary>Some item still awaits its attempt or the wave's verification — re-check shortly.</summary>
    Wait,

    /// <summary>Every item's latest attempt passed verification: enter QA.</summary>
    EnterQa,

    /// <summary>Something failed with the engineer's opt-in for auto-QA on — unscheduled, not a
    /// wave. File the needs-review item and stop; no plan exists to settle.</summary>
    FlagUnscheduledItem,

    /// <summary>Something failed (or a stopped run must settle) without placing unscheduled: flag
    /// the run — it stops for a human rather than churning recovery.</summary>
    FlagStuckJob,
}
