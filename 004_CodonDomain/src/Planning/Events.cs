/*
 * Immutable event records raised by the planning aggregates after each change. Each one carries
 * the affected id, the owning ProjectId and a UTC timestamp taken at the moment of the change.
 * WorkItem raises the WorkItem* records and Milestone raises the Milestone* records, so a handler
 * can filter by project without loading the aggregate.
 */
using Codon.Domain.Common;

namespace Codon.Domain.Planning;

public sealed record WorkItemCreated(WorkItemId WorkItemId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
public sealed record WorkItemMoved(WorkItemId WorkItemId, ProjectId ProjectId, WorkItemStatus Status, int Position, DateTimeOffset OccurredAt) : IDomainEvent;
public sealed record WorkItemStatusChanged(WorkItemId WorkItemId, ProjectId ProjectId, WorkItemStatus Status, DateTimeOffset OccurredAt) : IDomainEvent;
/// <summary>
/// MilestoneId is null when WorkItem.AssignToMilestone(null) clears the link. That includes the
/// automatic detach when an item becomes Deferred.
/// </summary>
public sealed record WorkItemMilestoneAssigned(WorkItemId WorkItemId, ProjectId ProjectId, MilestoneId? MilestoneId, DateTimeOffset OccurredAt) : IDomainEvent;
public sealed record WorkItemCommentAdded(CommentId CommentId, WorkItemId WorkItemId, ProjectId ProjectId, UserId AuthorId, DateTimeOffset OccurredAt) : IDomainEvent;
public sealed record WorkItemEdited(WorkItemId WorkItemId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
public sealed record WorkItemDeleted(WorkItemId WorkItemId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
public sealed record MilestoneCreated(MilestoneId MilestoneId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
public sealed record MilestoneUpdated(MilestoneId MilestoneId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
public sealed record MilestoneDeleted(MilestoneId MilestoneId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
public sealed record MilestoneClosed(MilestoneId MilestoneId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
public sealed record MilestoneReopened(MilestoneId MilestoneId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
