/*
 * WorkItem aggregate: an entry in one project that can sit in a milestone, hang under a parent,
 * carry labels and be blocked by other items. Every mutating method after creation bumps Version
 * and raises a WorkItem* event, and no-op calls to ChangeStatus, AssignToMilestone, SetParent and
 * RemoveBlocker return before either happens. MoveTo and ChangeStatus both end with
 * DetachFromMilestoneIfDeferred, so an item that lands in Deferred also loses its milestone and
 * raises a second event. Create, Update and EditDetails share SetCoreDetails for the title check,
 * the estimate check and label de-duplication.
 */
using Codon.Domain.Common;

namespace Codon.Domain.Planning;

public sealed class WorkItem : AggregateRoot<WorkItemId>, IProjectScoped
{
    private readonly List<Label> _labels          = [];
    private readonly List<WorkItemId> _blockedBy  = [];

    private WorkItem()
    {
    }

    public ProjectId            ProjectId         { get; private init;  }
    public MilestoneId?         MilestoneId       { get; private set;   }
    public WorkItemId?          ParentId          { get; private set;   }
    public string               Title             { get; private set;   } = null!;
    public string?              Description       { get; private set;   }
    public WorkItemType         Type              { get; private set;   }
    public Priority             Priority          { get; private set;   }
    public WorkItemStatus       Status            { get; private set;   }
    public int?                 Estimate          { get; private set;   }
    public DateOnly?            DueDate           { get; private set;   }
    public int                  Position          { get; private set;   }
    /// <summary>
    /// Starts at 0 and rises by one per change. A MoveTo into Deferred that also detaches a
    /// milestone adds two, e.g. 3 becomes 5. MarkDeleted leaves it unchanged.
    /// </summary>
    public int                  Version           { get; private set;   }
    public IReadOnlyList<Label> Labels            => _labels;
    public IReadOnlyList<WorkItemId> BlockedBy     => _blockedBy;

    public static WorkItem Create(
        ProjectId   projectId,
        string      title,
        string?     description = null,
        WorkItemType type       = WorkItemType.Task,
        Priority    priority    = Priority.None,
        WorkItemStatus status = WorkItemStatus.Open)
    {
        // Status is set here because SetCoreDetails does not touch it; Position and Version start
        // at 0.
        var item = new WorkItem { Id = WorkItemId.New(), ProjectId = projectId, Status = status };
        // A new item starts with no estimate, no due date and no labels.
        item.SetCoreDetails(title, description, type, priority, null, null, []);
        item.Raise(new WorkItemCreated(item.Id, projectId, DateTimeOffset.UtcNow));
        return item;
    }

    public void MoveTo(WorkItemStatus status, int position)
    {
        // MoveTo has no equality check, so repeating the same status and position still bumps
        // Version and raises WorkItemMoved.
        Status    = status;
        Position  = Guard.NotNegative(position, nameof(position));
        Version++;
        Raise(new WorkItemMoved(Id, ProjectId, status, Position, DateTimeOffset.UtcNow));
        // Runs after the move event, so WorkItemMoved is raised before any
        // WorkItemMilestoneAssigned.
        DetachFromMilestoneIfDeferred();
    }

    public void ChangeStatus(WorkItemStatus status)
    {
        if (status == Status) return;
        Status = status;
        Version++;
        Raise(new WorkItemStatusChanged(Id, ProjectId, status, DateTimeOffset.UtcNow));
        DetachFromMilestoneIfDeferred();
    }

    public void AssignToMilestone(MilestoneId? milestone)
    {
        if (MilestoneId == milestone) return;
        MilestoneId = milestone;
        Version++;
        Raise(new WorkItemMilestoneAssigned(Id, ProjectId, milestone, DateTimeOffset.UtcNow));
    }

    private void DetachFromMilestoneIfDeferred()
    {
        if (Status == WorkItemStatus.Deferred)
            AssignToMilestone(null);
    }

    /// <summary>Sets or clears this item's parent.</summary>
    public void SetParent(WorkItemId? parent)
    {
        // The self-reference check runs before the no-change check, so passing the item's own id
        // always throws.
        if (parent == Id)
            throw new DomainException("A work item cannot be its own parent.");
        if (ParentId == parent) return;
        ParentId = parent;
        Version++;
        Raise(new WorkItemEdited(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    public void Update(
        string              title,
        string?             description,
        WorkItemType        type,
        Priority            priority,
        WorkItemStatus      status,
        int?                estimate,
        DateOnly?           dueDate,
        IEnumerable<Label>  labels,
        IEnumerable<WorkItemId> blockedBy)
    {
        SetCoreDetails(title, description, type, priority, estimate, dueDate, labels);
        // Status is assigned directly here, so the only event for this change is WorkItemEdited
        // and DetachFromMilestoneIfDeferred is not called.
        Status = status;
        ReplaceBlockers(blockedBy);
        Version++;
        Raise(new WorkItemEdited(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    public void EditDetails(string title, string? description, WorkItemType type, Priority priority, int? estimate, DateOnly? dueDate, IEnumerable<Label> labels)
    {
        SetCoreDetails(title, description, type, priority, estimate, dueDate, labels);
        Version++;
        Raise(new WorkItemEdited(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    public void SetBlockers(IEnumerable<WorkItemId> blockedBy)
    {
        ReplaceBlockers(blockedBy);
        Version++;
        Raise(new WorkItemEdited(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    private void SetCoreDetails(
        string              title,
        string?             description,
        WorkItemType        type,
        Priority            priority,
        int?                estimate,
        DateOnly?           dueDate,
        IEnumerable<Label>  labels)
    {
        title = Guard.NotBlank(title, nameof(title));
        Guard.MaximumLength(title, nameof(title), 300);

        Title              = title;
        Description        = description;
        Type               = type;
        Priority           = priority;
        // A null estimate clears it; a value goes through Guard.NotNegative first.
        Estimate           = estimate.HasValue ? Guard.NotNegative(estimate.Value, nameof(estimate)) : null;
        DueDate            = dueDate;
        _labels.Clear();
        // Labels are de-duplicated by name ignoring case, keeping the first: ("Bug", red) followed
        // by ("bug", blue) leaves only ("Bug", red).
        foreach (var label in labels.DistinctBy(label => label.Name, StringComparer.OrdinalIgnoreCase))
            _labels.Add(label);
    }

    private void ReplaceBlockers(IEnumerable<WorkItemId> blockedBy)
    {
        // Clearing first makes the new list replace the old one; duplicates and the item's own id
        // are dropped, e.g. [A, Self, A] becomes [A].
        _blockedBy.Clear();
        foreach (var blocker in blockedBy.Distinct().Where(blocker => blocker != Id))
            _blockedBy.Add(blocker);
    }

    public void MarkDeleted() => Raise(new WorkItemDeleted(Id, ProjectId, DateTimeOffset.UtcNow));

    public void RemoveBlocker(WorkItemId blocker)
    {
        // An absent id returns early without bumping Version or raising an event.
        if (!_blockedBy.Remove(blocker))
            return;

        Version++;
        Raise(new WorkItemEdited(Id, ProjectId, DateTimeOffset.UtcNow));
    }
}
