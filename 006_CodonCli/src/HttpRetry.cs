using System.Net;
using System.Net.Http.Headers;

namespace Codon.Cli;

/// <summary>
/// Retry-on-<c>429</c> policy shared by the worker's HTTP surfaces
/// (<see cref="DeviceAuthClient"/>, the BYOK GitHub login client). Keeps an
/// InfoSec-safe rate-limit answer — "rate limited" / "unavailable" — from cascading into
/// a sign-out or a false sign-in failure when a single burst trips it. A missing
/// <c>Retry-After</c> header falls back to a stepped delay.
/// </summary>
internal static class HttpRetry
{
    /// <summary>Retries after the initial attempt — four sends in all.</summary>
    internal const int MaxRetries = 3;

    /// <summary>
    /// The first step of the fallback delay when the server publishes no
    /// <c>Retry-After</c>; later retries wait a multiple of it.
    /// </summary>
    private const int DefaultDelaySeconds = 10;

    /// <summary>
    /// Upper bound on a server-supplied <c>Retry-After</c>; a date already in the past
    /// clamps to zero.
    /// </summary>
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The attempt count is zero-based, so attempts 0, 1 and 2 may retry. A 429 on attempt 3 is
    /// returned to the caller.
    /// </summary>
    internal static bool ShouldRetry(HttpResponseMessage response, int attempt) =>
        response.StatusCode == HttpStatusCode.TooManyRequests && attempt < MaxRetries;

    /// <summary>
    /// How long to wait before retry <paramref name="attempt"/>: the response's
    /// <c>Retry-After</c> when present (delta-seconds or an HTTP date, capped at
    /// <see cref="MaxDelay"/>), otherwise the stepped <c>(attempt + 1) × 10 s</c> default.
    /// </summary>
    internal static TimeSpan DelayFor(HttpResponseMessage response, int attempt)
    {
        var retryAfter = response.Headers.RetryAfter;
        // A delta-seconds value takes precedence over an HTTP date.
        if (retryAfter?.Delta is { } delta)
            return Capped(delta);
        // A past date gives a negative span, which Capped clamps to zero. A value of "Retry-After:
        // 120" waits 60 s.
        if (retryAfter?.Date is { } date)
            return Capped(date - DateTimeOffset.UtcNow);
        // Without the header the waits are 10 s, 20 s and 30 s for attempts 0 to 2, or 60 s in
        // total.
        return TimeSpan.FromSeconds((attempt + 1) * DefaultDelaySeconds);
    }

    /// <summary>
    /// Clamped in milliseconds to the range 0 to 60 000.
    /// </summary>
    private static TimeSpan Capped(TimeSpan delay) =>
        TimeSpan.FromMilliseconds(Math.Clamp(delay.TotalMilliseconds, 0, MaxDelay.TotalMilliseconds));
}
