/*
 * Strongly-typed ids: a project id wraps a trimmed, non-blank string; work item and milestone ids
 * wrap Guids made by New().
 */
namespace Codon.Domain.Common;

/// <summary>Identifies a project. A slim strongly-typed value object.</summary>
public readonly record struct ProjectId
{
    /// <summary>
    /// Blank input throws DomainException; " p1 " is stored as "p1". default(ProjectId) skips this
    /// check.
    /// </summary>
    public ProjectId(string Value) => this.Value = Guard.NotBlank(Value, nameof(Value));

    public string Value { get; }
}

/// <summary>Identifies a work item.</summary>
public readonly record struct WorkItemId
{
    public WorkItemId(System.Guid Value) => this.Value = Value;

    public System.Guid Value { get; init; }

    /// <summary>
    /// Version 7 Guids begin with a timestamp, so they sort by creation time.
    /// </summary>
    public static WorkItemId New() => new(System.Guid.CreateVersion7());
}

/// <summary>Identifies a milestone.</summary>
public readonly record struct MilestoneId
{
    public MilestoneId(System.Guid Value) => this.Value = Value;

    public System.Guid Value { get; init; }

    public static MilestoneId New() => new(System.Guid.CreateVersion7());
}
