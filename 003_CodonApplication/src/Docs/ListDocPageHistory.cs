using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Docs;
using Codon.Domain.Common;
using Codon.Domain.Docs;

namespace Codon.Application.Docs;

/// <summary>
/// Lists a documentation page's full edit history, oldest first (the order the
/// entries were appended), so a client can show how it got to where it is and pick an
/// entry to roll back to.
///
/// A page the caller's project does not hold is "not found", the same as an id
/// that never existed.
/// </summary>
public sealed record ListDocPageHistoryQuery(ProjectId ProjectId, DocPageId DocPageId) : IQuery<IReadOnlyList<DocPageHistoryEntryView>>;
