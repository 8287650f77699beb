namespace Codon.Application.Access;

/// <summary>
/// Decides whether a user may create projects on the instance. Deterministic and static — Codon is
/// the policy point; the platform (GitHub/GitLab) only authenticates the token. Admins are softly
/// recognised: the platform's own admin role when it has one, otherwise membership in an instance
/// group the instance operator configures. When nobody is recognised the instance is open to any
/// authenticated user, and the operator is told at startup.
/// </summary>
public interface IPlatformAdminChecker
{
    /// <summary>
    /// Takes both the user's external id and their access token. The platform authenticates the
    /// token; this method decides admin status.
    /// </summary>
    Task<bool> IsAdminAsync(string userExternalId, string accessToken, CancellationToken cancellationToken = default);
}
