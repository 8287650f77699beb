using Codon.Domain.Common;

namespace Codon.Domain.Docs;

/// <summary>Raised when a page is deleted outright (distinct from archiving it).</summary>
public sealed record DocPageDeleted(DocPageId DocPageId, ProjectId ProjectId, DateTimeOffset OccurredAt)
    : IDomainEvent;
