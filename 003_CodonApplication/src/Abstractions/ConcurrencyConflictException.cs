namespace Codon.Application.Abstractions;

/// <summary>Raised when a write loses a concurrency check against another writer.</summary>
public sealed class ConcurrencyConflictException : Exception
{
    /// <summary>
    /// The inner exception is optional and may be null when there is no underlying cause.
    /// </summary>
    public ConcurrencyConflictException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
