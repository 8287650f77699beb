/*
 * Carries a project id and a requested limit for a query that returns a read-only list of activity
 * entries.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Projects;
using Codon.Domain.Common;

namespace Codon.Application.Projects;

public sealed record GetProjectActivityQuery(ProjectId ProjectId, int Limit) : IQuery<IReadOnlyList<ProjectActivityEntry>>;
