namespace Codon.Domain.Common;

/// <summary>An invariant of the domain was violated.</summary>
public sealed class DomainException(string message) : Exception(message);
