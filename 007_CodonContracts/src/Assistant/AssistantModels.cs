/*
 * Immutable records for a chat author and for a conversation's title and timestamps.
 */
namespace Codon.Contracts.Assistant;

public sealed record ChatAuthor(string ExternalId, string Name, string? AvatarUrl);

public sealed record ConversationSummary(Guid Id, string? Title, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
