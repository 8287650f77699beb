namespace Codon.Application.Delivery;

/// <summary>
/// Bounds on the persisted telemetry (invariant 23): each job keeps at most this many events (the
/// oldest shed first), and each run keeps at most this many run-level events. Bound from the
/// <c>Telemetry</c> configuration section; code defaults apply when unset.
/// </summary>
public sealed class TelemetryOptions
{
    /// <summary>The configuration section name the host binds this record from.</summary>
    public const string SectionName = "Telemetry";

    /// <summary>The maximum persisted events kept per job; the oldest are shed beyond it.</summary>
    public int JobEventCap { get; set; } = 1000;

    /// <summary>The maximum run-level events kept per run; the oldest are shed beyond it.</summary>
    public int RunEventCap { get; set; } = 1000;

    /// <summary>How many days of monitor observations and pressure episodes are kept (invariant 10).</summary>
    public int RetentionDays { get; set; } = 30;
}
