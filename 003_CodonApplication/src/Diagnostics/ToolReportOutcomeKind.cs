namespace Codon.Application.Diagnostics;

/// <summary>How an agent-report submission resolved — kept as its own enumeration in the report's
/// language so the capability layer's transport outcome maps onto it, and the filing command's
/// receipt carries it to the Trampoline seam (which projects it onto the seam's own outcome
/// strings). The instance's operator-facing name is "Trampoline"; the in-tree names stay report-*.
/// Lives here beside the filing protocol rather than with the queue entity for that reason — the
/// diagnostics domain owns the capability's wire contract.</summary>
public enum ToolReportOutcomeKind
{
    /// <summary>
    /// The seam projects these onto its own outcome strings, so a new member needs a matching
    /// projection there.
    /// </summary>
    Created,
    Duplicate,
    Amended,
    Withdrawn,
    Rejected,
}
