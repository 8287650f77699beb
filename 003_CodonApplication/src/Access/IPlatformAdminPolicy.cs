namespace Codon.Application.Access;

/// <summary>
/// Decides whether the caller may create projects on the instance — the platform-level admin gate,
/// distinct from per-project access. The policy point lives in Application; the admin signal behind
/// it does a network round trip, so implementations are expected to memoise per request (once per
/// save, not once per caller).
/// </summary>
public interface IPlatformAdminPolicy
{
    /// <summary>True when the caller both authenticated as themselves and holds platform admin rights.
    /// Workers and the service account have no user to check, so they never pass.</summary>
    Task<bool> IsAdminAsync(CancellationToken cancellationToken = default);
}
