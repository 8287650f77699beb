namespace Codon.Application.Delivery;

/// <summary>
/// Whether a person's VS Code runtime is connected, from the backend's point of
/// view. <paramref name="ProjectId"/> is the project the runtime has selected; it is
/// only worth acting on when <see cref="Online"/> is true. <paramref name="ActiveJobId"/>
/// is the job the runtime last reported as running.
/// </summary>
public sealed record DeviceRuntimePresence(
    bool Online,
    string? ProjectId,
    Guid? ActiveJobId)
{
    /// <summary>No runtime is connected.</summary>
    public static DeviceRuntimePresence Offline { get; } = new(false, null, null);
}
