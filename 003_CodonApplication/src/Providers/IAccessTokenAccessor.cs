namespace Codon.Application.Providers;

/// <summary>Supplies the bearer token used for git-platform access on the current request.</summary>
public interface IAccessTokenAccessor
{
    /// <summary>
    /// The token belongs to the current request; do not cache it beyond that request.
    /// </summary>
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}
