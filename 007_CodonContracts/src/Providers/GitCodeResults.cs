/*
 * Builds GitCodeResult values: a success has no failure and passes truncation through, while a
 * failure leaves Value at default.
 */
namespace Codon.Contracts.Providers;

/// <summary>Construction helpers.</summary>
public static class GitCodeResults
{
    public static GitCodeResult<T> FromValue<T>(T value, bool truncated = false) =>
        new(value, Failure: null, Truncated: truncated);

    /// <summary>
    /// Failures never report truncation.
    /// </summary>
    public static GitCodeResult<T> Fail<T>(GitCodeFailure failure) =>
        new(Value: default, Failure: failure, Truncated: false);
}
