namespace Codon.Application.Access;

using Codon.Domain.Common;

/// <summary>
/// The validation shared by the instance token and worker invite mints: an optional expiry the
/// callers surface rather than only the repository's integrity check, and labels bounded and
/// non-empty, since labels are the only way the settings panes tell credentials apart.
/// </summary>
internal static class TokenMinting
{
    /// <summary>The longest credential the expiry picker allows: ten years, enough for "runs for months".</summary>
    public const int MaxExpiryDays = 3650;

    /// <summary>The longest plain-text credential label; the column is bounded to match.</summary>
    public const int MaxLabelLength = 120;

    /// <summary>
    /// Validates and trims a label for a kind ("instance token", "provider key", or "worker invite");
    /// empty and oversized labels are domain errors phrased in the minter's language.
    /// </summary>
    public static string ValidateLabel(string? label, string kind)
    {
        // Trimming comes first, so a whitespace-only label counts as empty. The length limit also
        // applies to the trimmed text, so 122 characters with one leading and one trailing space
        // pass at 120.
        var trimmed = label?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            throw new DomainException($"A {kind} needs a label.");
        }

        if (trimmed.Length > MaxLabelLength)
        {
            throw new DomainException($"A {kind} label must be at most {MaxLabelLength} characters.");
        }

        return trimmed;
    }

    /// <summary>
    /// Validates an optional expiry in whole days from now and resolves it to an instant; null
    /// means the credential never expires (invariants 3, 7), which only an admin may choose (17).
    /// </summary>
    public static DateTimeOffset? ValidateExpiry(int? expiresInDays)
    {
        // Null matches neither pattern arm and passes through. Zero, negatives and anything above
        // 3650 throw.
        if (expiresInDays is <= 0 or > MaxExpiryDays)
        {
            throw new DomainException($"Expiry, when set, must be between 1 and {MaxExpiryDays} days.");
        }

        // The instant is counted from the current UTC time at the call. For example, 30 resolves
        // to now plus 30 whole days.
        return expiresInDays is { } days ? DateTimeOffset.UtcNow.AddDays(days) : null;
    }
}
