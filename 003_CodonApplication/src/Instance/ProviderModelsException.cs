namespace Codon.Application.Instance;

/// <summary>Raised when a provider model list cannot be obtained.</summary>
public sealed class ProviderModelsException : Exception
{
    /// <summary>
    /// Failure carries the kind of error, so callers can branch on it without parsing the message.
    /// </summary>
    public ProviderModelsException(ProviderModelsFailure failure, string message) : base(message)
        => Failure = failure;

    public ProviderModelsFailure Failure { get; }
}
