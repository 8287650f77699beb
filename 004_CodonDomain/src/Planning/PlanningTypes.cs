namespace Codon.Domain.Planning;

/// <summary>Identifies a comment on a work item.</summary>
public readonly record struct CommentId(Guid Value);

/// <summary>The planned dates of a milestone, both inclusive.</summary>
public sealed record DateRange(DateOnly Start, DateOnly End)
{
    public static DateRange Between(DateOnly start, DateOnly end) => new(start, end);
}

public enum MilestoneState
{
    Open,
    Delivered
}

/// <summary>Open is the default of a new item.</summary>
public enum WorkItemStatus
{
    Open,
    Draft,
    InProgress,
    InDevelopment,
    Findings,
    Failed,
    Done,
    Deferred,
    Closed
}

/// <summary>Task is the default of a new item.</summary>
public enum WorkItemType
{
    Task,
    Epic,
    Milestone,
    Bug,
    Chore,
    Proposal,
    Unknown
}

/// <summary>None is the default of a new item.</summary>
public enum Priority
{
    None,
    Unknown
}
