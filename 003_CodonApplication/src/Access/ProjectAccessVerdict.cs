namespace Codon.Application.Access;

/// <summary>
/// The outcome of probing a git platform for a credential's access to one repository slug.
/// <see cref="Unavailable"/> is distinct from <see cref="Denied"/> on purpose: a slug the credential
/// genuinely cannot reach and one the platform could not be reached to confirm must never be
/// conflated, because only the first is a policy decision — the second is an operational fact the
/// operator needs to hear about rather than have an engineer silently refused.
/// </summary>
public enum ProjectAccessVerdict
{
    /// <summary>
    /// The platform answered and the credential reaches the slug. Only this value grants access;
    /// Unavailable is neither a grant nor a denial.
    /// </summary>
    Granted,

    /// <summary>The platform answered and refused — the credential genuinely cannot reach the slug.</summary>
    Denied,

    /// <summary>Codon could not reach the platform, or the platform answered with something it cannot
    /// act on (a 5xx, a 429). The reason is carried by the result, verbatim.</summary>
    Unavailable,
}
