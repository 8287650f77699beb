/*
 * Carries one settable flag, Enabled, as an options object; it is false unless set.
 */
namespace Codon.Application.Diagnostics;

public sealed class ReportToolOptions
{
    public bool Enabled { get; set; }
}
