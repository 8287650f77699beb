using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Planning;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

/// <summary>A project's milestones.</summary>
public sealed record ListMilestonesQuery(ProjectId ProjectId) : IQuery<IReadOnlyList<MilestoneSummary>>;
