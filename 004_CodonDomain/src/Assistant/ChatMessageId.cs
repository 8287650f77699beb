namespace Codon.Domain.Assistant;

/// <summary>Strongly-typed identifier for a <see cref="ChatMessage"/>.</summary>
public readonly record struct ChatMessageId(Guid Value)
{
    /// <summary>
    /// Time-ordered version 7 GUID, like the other identifiers in this domain.
    /// </summary>
    public static ChatMessageId New() => new(Guid.CreateVersion7());
}
