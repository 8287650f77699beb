namespace Codon.Domain.Diagnostics;

/// <summary>Open is the default: a new report starts open.</summary>
public enum ToolReportStatus
{
    Open,
    Duplicate,
    Resolved
}
