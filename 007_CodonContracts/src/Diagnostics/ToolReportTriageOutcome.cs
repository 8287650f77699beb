namespace Codon.Contracts.Diagnostics;

/// <summary>
/// Result of one auto-triage dispatch inside a <c>codon diag sweep</c>: whether the
/// job moved to <c>Succeeded</c>, and — when it did not — why (the failure reported
/// back to the operator). Per-report: a failed triage still records what failed.
/// See ADR-0062.
/// </summary>
public sealed record ToolReportTriageOutcome(
    Guid Id,
    bool Succeeded,
    string? Detail);
