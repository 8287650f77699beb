namespace Codon.Application.Providers;

/// <summary>
/// Cache for repository read results, keyed by string, with an expiry per entry and bounded capacity.
/// </summary>
public interface IRepositoryReadCache
{
    /// <summary>The cached bytes when present; a miss reports <see langword="null" />.</summary>
    byte[] TryGet(string key);

    /// <summary>Stores bytes until <paramref name="expiresAt" />, within the given entry and byte bounds.</summary>
    void TrySet(string key, byte[] value, DateTimeOffset expiresAt, int maxEntries, long maxBytes);
}
