/*
 * Immutable record of one review entry, with optional line range and poster id.
 */
namespace Codon.Contracts.Delivery;

public sealed record ReviewEntryView(int Round, string Author, string Kind, string File,
    int? StartLine, int? EndLine, string Text, string? PostedByExternalId, DateTimeOffset CreatedAt);
