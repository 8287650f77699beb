/*
 * Declares the query record for a project's work item list, with optional milestone and
 * unassigned-only settings.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Planning;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

/// <summary>
/// When left out, MilestoneId is null and UnassignedOnly is false.
/// </summary>
public sealed record ListWorkItemsQuery(ProjectId ProjectId, MilestoneId? MilestoneId = null, bool UnassignedOnly = false)
    : IQuery<IReadOnlyList<WorkItemListItem>>;
