namespace Codon.Application.Providers;

/// <summary>
/// Refreshes the configured user's git token when it expires.
/// </summary>
public interface IUserTokenRefresher
{
    /// <summary>The fresh token.</summary>
    Task<string> RefreshAsync(CancellationToken cancellationToken);
}
