namespace Codon.Application.Delivery;

/// <summary>
/// Per-device-token failure throttle: a streak of rejected or invalid proofs per token
/// places the device under a progressive lockout, so one caller cannot brute-force a
/// device token online. State stays here and never enters an event payload, a log line,
/// or a read model.
/// </summary>
public sealed class DeviceTokenFailureTracker
{
    /// <summary>Entries are bounded so an unbounded stream of guessed hashes cannot grow the map.</summary>
    private const int EntryCapacity = 10000;
    private static readonly TimeSpan EntryTtl = TimeSpan.FromHours(1);

    private readonly int _failureThreshold;
    private readonly TimeSpan _baseBackoff;
    private readonly TimeSpan _maxBackoff;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _failures = new();

    public DeviceTokenFailureTracker(int failureThreshold = 5, TimeSpan? baseBackoff = null, TimeSpan? maxBackoff = null)
    {
        System.ArgumentOutOfRangeException.ThrowIfLessThan(failureThreshold, 1);
        if (baseBackoff is { } baseValue && baseValue <= TimeSpan.Zero) throw new System.ArgumentOutOfRangeException(nameof(baseBackoff));
        if (maxBackoff is { } maxValue && maxValue <= TimeSpan.Zero) throw new System.ArgumentOutOfRangeException(nameof(maxBackoff));
        _failureThreshold = failureThreshold;
        _baseBackoff = baseBackoff ?? TimeSpan.FromSeconds(30);
        _maxBackoff = maxBackoff ?? TimeSpan.FromMinutes(15);
    }

    /// <summary>Remaining lockout for the token hash, or null when the token is not throttled.</summary>
    public TimeSpan? RemainingLockout(string tokenHash)
    {
        lock (_gate)
        {
            if (_failures.GetValueOrDefault(tokenHash) is { } entry && entry.RetryAfterUtc > DateTimeOffset.UtcNow)
            {
                return entry.RetryAfterUtc - DateTimeOffset.UtcNow;
            }

            return null;
        }
    }

    /// <summary>One more rejected or invalid proof: extends the streak and its backoff window.</summary>
    public void RecordFailure(string tokenHash)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var streak = _failures.TryGetValue(tokenHash, out var existing) ? existing.Streak + 1 : 1;
            // Only a token with no entry yet can be refused at capacity; existing entries keep
            // counting. Expired entries are swept first, and if the map is still full this failure
            // goes unrecorded.
            if (streak == 1 && _failures.Count >= EntryCapacity)
            {
                EvictExpired(now);
                if (_failures.Count >= EntryCapacity)
                {
                    return;
                }
            }

            // Below the threshold the backoff is zero, so RetryAfterUtc equals now and
            // RemainingLockout reports null. LastFailureUtc drives the one-hour eviction.
            _failures[tokenHash] = new Entry(streak, now, now + Backoff(streak));
        }
    }

    /// <summary>A proof was accepted: the token's failure record is cleared entirely.</summary>
    public void RecordSuccess(string tokenHash)
    {
        lock (_gate)
        {
            _failures.Remove(tokenHash);
        }
    }

    private TimeSpan Backoff(int streak)
    {
        if (streak < _failureThreshold)
        {
            return TimeSpan.Zero;
        }

        var factor = System.Math.Pow(2, streak - _failureThreshold);
        // Comparing the doubling factor with the max/base ratio first keeps a long streak from
        // overflowing the TimeSpan multiply. With the defaults (5, 30s, 15min), streak 5 gives
        // 30s, 6 gives 60s and 9 gives 480s. Streak 10 reaches factor 32, which is at least 30, so
        // it caps at 15min.
        if (factor >= _maxBackoff / _baseBackoff)
        {
            return _maxBackoff;
        }

        var backoff = _baseBackoff * factor;
        return backoff > _maxBackoff ? _maxBackoff : backoff;
    }

    private void EvictExpired(DateTimeOffset now)
    {
        // Dictionary allows Remove during its own enumeration since .NET Core 3.0.
        foreach (var (hash, entry) in _failures)
        {
            if (entry.LastFailureUtc + EntryTtl <= now)
            {
                _failures.Remove(hash);
            }
        }
    }

    private sealed record Entry(int Streak, DateTimeOffset LastFailureUtc, DateTimeOffset RetryAfterUtc);
}
