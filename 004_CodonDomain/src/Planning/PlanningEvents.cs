using Codon.Domain.Common;

namespace Codon.Domain.Planning;

public sealed record WorkItemStatusChanged(WorkItemId WorkItemId, ProjectId ProjectId, WorkItemStatus Status, DateTimeOffset OccurredAt) : IDomainEvent;

public sealed record MilestoneClosed(MilestoneId MilestoneId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;

public sealed record WorkItemEdited(WorkItemId WorkItemId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;

/// <summary>
/// A null MilestoneId records the work item's removal from its milestone, so this one event covers
/// both assignment and unassignment.
/// </summary>
public sealed record WorkItemMilestoneAssigned(
    WorkItemId WorkItemId,
    ProjectId ProjectId,
    MilestoneId? MilestoneId,
    DateTimeOffset OccurredAt) : IDomainEvent;

public sealed record MilestoneRescheduled(MilestoneId MilestoneId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;

public sealed record MilestoneReopened(MilestoneId MilestoneId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
