namespace Codon.Application.Delivery;

/// <summary>
/// What one delivery job needs from its runtime: native execution, a desktop environment,
/// or browser automation. A native runtime must refuse any job that needs container features.
/// </summary>
public sealed record JobRequirement(bool NativeExecution, bool DesktopEnvironment, bool BrowserAutomation)
{
    /// <summary>Whether the job needs the runtime container's feature set.</summary>
    public bool RequiresContainerFeatures => DesktopEnvironment || BrowserAutomation;
}
