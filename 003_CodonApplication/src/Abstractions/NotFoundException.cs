namespace Codon.Application.Abstractions;

/// <summary>Raised when a requested resource does not exist or is not accessible.</summary>
public sealed class NotFoundException : Exception
{
    /// <summary>
    /// Takes a message only; no inner exception can be attached.
    /// </summary>
    public NotFoundException(string message)
        : base(message)
    {
    }
}
