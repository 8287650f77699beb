using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;

namespace Codon.Application.Delivery;

/// <summary>
/// The lines of a path at a reference that no recorded commit reason explains — the coverage
/// gaps, computed from line attribution and the recorded reason ranges rather than stored.
/// </summary>
public sealed record GetUnreasonedLinesQuery(ProjectId ProjectId, string Reference, string Path) : IQuery<UnreasonedLinesResult>;
