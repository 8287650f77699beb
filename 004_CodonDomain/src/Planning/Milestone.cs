/*
 * Milestone aggregate: a titled, optionally dated group of work tied to one project, with an
 * optional Epic work item and a list of other milestones that block it. Create, Update,
 * EditDetails and SetBlockers all go through SetCoreDetails and ReplaceBlockers, so the title and
 * description limits and blocker de-duplication apply the same way on every path. Each change
 * raises a Milestone* event. Close, Reopen, RemoveBlocker and SetEpic return without an event when
 * they would not change state.
 */
using Codon.Domain.Common;

namespace Codon.Domain.Planning;

public sealed class Milestone : AggregateRoot<MilestoneId>, IProjectScoped
{
    /// <summary>
    /// Blocking milestone ids, kept free of duplicates and of this milestone's own id by Create and
    /// ReplaceBlockers; exposed read-only through BlockedBy.
    /// </summary>
    private readonly List<MilestoneId> _blockedBy = [];

    private Milestone()
    {
    }

    public ProjectId ProjectId { get; private init; }
    public string Title { get; private set; } = null!;
    public string? Description { get; private set; }
    public DateRange? Dates { get; private set; }
    /// <summary>The Epic this milestone belongs to, if any.</summary>
    public WorkItemId? EpicId { get; private set; }
    public MilestoneState State { get; private set; }
    public IReadOnlyList<MilestoneId> BlockedBy => _blockedBy;

    /// <summary>Creates a milestone, optionally blocked by other milestones.</summary>
    public static Milestone Create(
        ProjectId projectId,
        string title,
        string? description = null,
        DateRange? dates = null,
        WorkItemId? epicId = null,
        IEnumerable<MilestoneId>? blockedBy = null)
    {
        // The id is generated before the blocker filter runs, so the self-exclusion below compares
        // against a real id; every new milestone starts Open.
        var milestone = new Milestone { Id = MilestoneId.New(), ProjectId = projectId, State = MilestoneState.Open };
        milestone.SetCoreDetails(title, description, dates, epicId);

        // A null blockedBy yields no blockers; otherwise duplicates are dropped, e.g. [A, A, B]
        // becomes [A, B].
        foreach (var blocker in blockedBy?.Distinct().Where(blocker => blocker != milestone.Id) ?? [])
            milestone._blockedBy.Add(blocker);

        milestone.Raise(new MilestoneCreated(milestone.Id, projectId, DateTimeOffset.UtcNow));
        return milestone;
    }

    public void Update(
        string title,
        string? description,
        DateRange? dates,
        WorkItemId? epicId,
        IEnumerable<MilestoneId> blockedBy)
    {
        SetCoreDetails(title, description, dates, epicId);
        ReplaceBlockers(blockedBy);
        Raise(new MilestoneUpdated(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    public void EditDetails(string title, string? description, DateRange? dates, WorkItemId? epicId)
    {
        SetCoreDetails(title, description, dates, epicId);
        Raise(new MilestoneUpdated(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    public void SetBlockers(IEnumerable<MilestoneId> blockedBy)
    {
        ReplaceBlockers(blockedBy);
        Raise(new MilestoneUpdated(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    private void SetCoreDetails(string title, string? description, DateRange? dates, WorkItemId? epicId)
    {
        title = Guard.NotBlank(title, nameof(title));
        Guard.MaximumLength(title, nameof(title), 300);
        Guard.MaximumLength(description, nameof(description), 4000);

        Title = title;
        Description = description;
        Dates = dates;
        EpicId = epicId;
    }

    private void ReplaceBlockers(IEnumerable<MilestoneId> blockedBy)
    {
        // Clearing first makes the new list fully replace the old one rather than merge with it;
        // an empty sequence leaves no blockers.
        _blockedBy.Clear();
        foreach (var blocker in blockedBy.Distinct().Where(blocker => blocker != Id))
            _blockedBy.Add(blocker);
    }

    public void Close()
    {
        // Closing twice is a no-op and raises no second MilestoneClosed event.
        if (State == MilestoneState.Delivered)
            return;

        State = MilestoneState.Delivered;
        Raise(new MilestoneClosed(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    public void Reopen()
    {
        if (State == MilestoneState.Open)
            return;

        State = MilestoneState.Open;
        Raise(new MilestoneReopened(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Only raises MilestoneDeleted; no state on the milestone changes.
    /// </summary>
    public void MarkDeleted() => Raise(new MilestoneDeleted(Id, ProjectId, DateTimeOffset.UtcNow));

    public void RemoveBlocker(MilestoneId blocker)
    {
        // List.Remove returns false when the id is absent, so no event is raised; since duplicates
        // are never stored, one call removes the only copy.
        if (!_blockedBy.Remove(blocker))
            return;

        Raise(new MilestoneUpdated(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    /// <summary>Attaches or clears the Epic this milestone belongs to.</summary>
    public void SetEpic(WorkItemId? epicId)
    {
        // Assigning the current Epic again, including null to null, changes nothing and raises no
        // event.
        if (EpicId == epicId) return;
        EpicId = epicId;
        Raise(new MilestoneUpdated(Id, ProjectId, DateTimeOffset.UtcNow));
    }
}
