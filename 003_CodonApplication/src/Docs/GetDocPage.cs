using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Docs;
using Codon.Domain.Common;
using Codon.Domain.Docs;

namespace Codon.Application.Docs;

/// <summary>
/// Reads a single documentation page together with its full edit history (the
/// <see cref="Codon.Domain.Docs.DocPageHistoryEntry"/> snapshots appended by each save,
/// and each one's author).
///
/// A page from a different project than the one asked for, or one that never
/// existed at all, is "not found" either way: a client can't tell the
/// difference (and isn't meant to).
/// </summary>
public sealed record GetDocPageQuery(ProjectId ProjectId, DocPageId DocPageId) : IQuery<DocPageView>;
