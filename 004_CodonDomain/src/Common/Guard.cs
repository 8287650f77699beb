using System.Runtime.CompilerServices;

namespace Codon.Domain.Common;

/// <summary>
/// Guard clauses that enforce invariants and throw <see cref="DomainException"/>
/// when they are violated.
/// </summary>
public static class Guard
{
    /// <summary>
    /// The returned value is trimmed, so callers store the trimmed form: "  abc " becomes "abc". A
    /// whitespace-only value counts as blank.
    /// </summary>
    public static string NotBlank(string? value, [CallerArgumentExpression(nameof(value))] string name = "") =>
        string.IsNullOrWhiteSpace(value)
            ? throw new DomainException($"{name} is required.")
            : value.Trim();

    /// <summary>
    /// Validates an open text field against a strict length budget.
    /// </summary>
    public static void MaximumLength(string? value, string name, int maxLength)
    {
        // Null passes. Length counts UTF-16 code units, not characters as displayed.
        if (value is not null && value.Length > maxLength)
        {
            throw new DomainException(
                $"{name}: maximum length is {maxLength} characters, the value is {value.Length} characters.");
        }
    }

    public static int NotNegative(int value, string name) =>
        value < 0
            ? throw new DomainException($"{name} must not be negative.")
            : value;

    public static long NotNegative(long value, string name) =>
        value < 0
            ? throw new DomainException($"{name} must not be negative.")
            : value;

    /// <summary>
    /// Zero is rejected here, unlike NotNegative.
    /// </summary>
    public static int Positive(int value, string name) =>
        value <= 0
            ? throw new DomainException($"{name} must be positive.")
            : value;
}
