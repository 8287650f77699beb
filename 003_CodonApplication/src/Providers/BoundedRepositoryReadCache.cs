/*
 * Keeps byte arrays by string key in one dictionary under a single lock, with a running byte
 * total. TrySet purges expired entries, then evicts least-recently-accessed ones until the
 * caller's per-call limits admit the value. TryGet serves unexpired values and refreshes their
 * access time, and drops expired ones as misses. Both paths feed a throttled hit/miss log.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace Codon.Application.Providers;

/// <summary>
/// Bounded, evicting, in-process cache for repository reads. Oversized values are never admitted;
/// expired entries are dropped and the least recently used are evicted to stay within the limits.
/// </summary>
public sealed partial class BoundedRepositoryReadCache : IRepositoryReadCache
{
    private readonly ILogger<BoundedRepositoryReadCache> _logger;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new();
    /// <summary>
    /// Sum of the lengths of all stored values, adjusted on every insert, replace, expiry and
    /// eviction.
    /// </summary>
    private long _bytesUsed;
    private long _hits, _misses;
    private long _lastObservation;

    public BoundedRepositoryReadCache(ILogger<BoundedRepositoryReadCache> logger) => _logger = logger;

    public byte[]? TryGet(string key)
    {
        byte[]? value = null;
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out Entry? entry))
            {
                if (entry.ExpiresAt > DateTimeOffset.UtcNow)
                {
                    value = entry.Value;
                    // Entry is an immutable record, so a copy with a new access time is stored;
                    // that time decides eviction order.
                    _entries[key] = entry with { LastAccess = DateTimeOffset.UtcNow };
                    Interlocked.Increment(ref _hits);
                }
                else
                {
                    _bytesUsed -= entry.Value.Length;
                    _entries.Remove(key);
                    Interlocked.Increment(ref _misses);
                }
            }
            else
            {
                Interlocked.Increment(ref _misses);
            }
            Observe();
        }
        return value;
    }

    public void TrySet(string key, byte[] value, DateTimeOffset expiresAt, int maxEntries, long maxBytes)
    {
        // A value longer than maxBytes could not fit even in an empty cache, so it is dropped
        // before locking; equal length is admitted.
        if (value.Length > maxBytes) return;
        lock (_gate)
        {
            PurgeExpired();
            // A replacement changes the total by the size difference, e.g. 100 to 40 bytes
            // subtracts 60, and skips eviction.
            if (_entries.TryGetValue(key, out Entry? existing)) _bytesUsed += value.Length - existing.Value.Length;
            else { EvictUntilFits(maxEntries, maxBytes, value.Length); _bytesUsed += value.Length; }
            _entries[key] = new Entry(value, expiresAt, DateTimeOffset.UtcNow);
            Observe();
        }
    }

    private void PurgeExpired()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (string key in _entries.Where(entry => entry.Value.ExpiresAt <= now).Select(entry => entry.Key).ToList())
        {
            _bytesUsed -= _entries[key].Value.Length;
            _entries.Remove(key);
        }
    }

    private void EvictUntilFits(int maxEntries, long maxBytes, long incoming)
    {
        // Room is needed for one more entry and the incoming bytes: with maxEntries 512 and 512
        // stored, one entry goes even if bytes fit.
        while (_entries.Count + 1 > maxEntries || _bytesUsed + incoming > maxBytes)
        {
            // Stops once empty, so a maxEntries of zero or less cannot loop forever.
            if (_entries.Count == 0) return;
            string oldest = _entries.OrderBy(entry => entry.Value.LastAccess).First().Key;
            _bytesUsed -= _entries[oldest].Value.Length;
            _entries.Remove(oldest);
        }
    }

    private void Observe()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Logs at most once per 60 seconds; _lastObservation starts at zero, so the first call
        // logs.
        if (now.Ticks - _lastObservation < ObservationInterval.Ticks) return;
        _lastObservation = now.Ticks;
        Observe(_hits, _misses, _bytesUsed, _entries.Count);
    }

    private static readonly TimeSpan ObservationInterval = TimeSpan.FromSeconds(60);
    [LoggerMessage(1, LogLevel.Information, "Repository read cache: {Hits} hits, {Misses} misses, {Bytes} bytes used across {Entries} entries.")]
    private partial void Observe(long hits, long misses, long bytes, int entries);
    private sealed record Entry(byte[] Value, DateTimeOffset ExpiresAt, DateTimeOffset LastAccess);
}
