using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Tests.Domain;

public class WorkItemTests
{
    private static readonly ProjectId Project = new("p1");

    /// <summary>
    /// Events are cleared so each test sees only the events it causes.
    /// </summary>
    private static WorkItem InMilestone()
    {
        var item = WorkItem.Create(Project, "  Item  ");
        item.AssignToMilestone(MilestoneId.New());
        item.ClearDomainEvents();
        return item;
    }

    [Theory]
    [InlineData(' ', 3, 0)]
    [InlineData('x', 301, 0)]
    [InlineData('x', 1, -1)]
    public void Details_reject_a_blank_or_overlong_title_or_a_negative_estimate(char fill, int length, int estimate) =>
        Assert.Throws<DomainException>(() => InMilestone().EditDetails(
            new string(fill, length), null, WorkItemType.Task, Priority.None, estimate, null, []));

    public static TheoryData<string, Action<WorkItem>, bool> Deferrals => new()
    {
        { "move", i => i.MoveTo(WorkItemStatus.Deferred, 3), true },
        { "change status", i => i.ChangeStatus(WorkItemStatus.Deferred), true },
        { "update", i => i.Update("T", null, WorkItemType.Bug, Priority.None, WorkItemStatus.Deferred, null, null, [], []), false },
    };

    [Theory]
    [MemberData(nameof(Deferrals))]
    public void Deferring_by_move_or_status_detaches_the_milestone_but_update_does_not(string how, Action<WorkItem> defer, bool detaches)
    {
        var item = InMilestone();
        defer(item);
        Assert.Equal((WorkItemStatus.Deferred, detaches), (item.Status, item.MilestoneId is null));
        // Detaching bumps the version once more than the status change alone: 3 against 2.
        Assert.Equal(detaches ? 3 : 2, item.Version);
        // Detaching raises a milestone assignment to null.
        Assert.True(!detaches || item.DomainEvents[^1] is WorkItemMilestoneAssigned { MilestoneId: null }, how);
    }

    [Fact]
    public void Unchanged_values_change_nothing_but_move_always_bumps()
    {
        var item = InMilestone();
        Assert.Equal("Item", item.Title);
        var version = item.Version;
        // Each of these repeats the current value or removes an absent blocker, so none raises an
        // event or bumps the version.
        item.ChangeStatus(item.Status);
        item.AssignToMilestone(item.MilestoneId);
        item.SetParent(item.ParentId);
        item.RemoveBlocker(WorkItemId.New());
        // Deleting raises WorkItemDeleted but leaves the version as it is.
        item.MarkDeleted();
        Assert.Equal(version, item.Version);
        Assert.IsType<WorkItemDeleted>(Assert.Single(item.DomainEvents));
        // MoveTo bumps even to the same status and position.
        item.MoveTo(item.Status, item.Position);
        Assert.Equal(version + 1, item.Version);
        // An item cannot be its own parent.
        Assert.Throws<DomainException>(() => item.SetParent(item.Id));
    }

    [Fact]
    public void Labels_keep_the_first_per_name_and_blockers_drop_repeats_and_self()
    {
        var item = WorkItem.Create(Project, "x");
        var other = WorkItemId.New();
        item.EditDetails("x", null, WorkItemType.Task, Priority.None, 0, null,
            [Label.Of("Bug", "red"), Label.Of("bug", "blue"), Label.Of("ui", "green")]);
        // Duplicates and the item itself are dropped from blockers.
        item.SetBlockers([other, other, item.Id]);
        Assert.Equal(["Bug/red", "ui/green"], item.Labels.Select(l => $"{l.Name}/{l.Color}"));
        Assert.Equal([other], item.BlockedBy);
        item.SetBlockers([]);
        Assert.Empty(item.BlockedBy);
    }
}

public class MilestoneTests
{
    private static readonly ProjectId Project = new("p1");

    [Fact]
    public void Close_and_reopen_raise_once_each()
    {
        var milestone = Milestone.Create(Project, "M1");
        milestone.ClearDomainEvents();
        // Reopening an open milestone and closing it a second time raise nothing.
        milestone.Reopen();
        milestone.Close();
        milestone.Close();
        Assert.Equal(MilestoneState.Delivered, milestone.State);
        milestone.Reopen();
        Assert.Equal(MilestoneState.Open, milestone.State);
        Assert.Collection(milestone.DomainEvents, e => Assert.IsType<MilestoneClosed>(e), e => Assert.IsType<MilestoneReopened>(e));
    }

    [Fact]
    public void Blockers_drop_repeats_and_self_and_removing_an_absent_one_raises_nothing()
    {
        var other = MilestoneId.New();
        // Duplicate blockers are dropped at Create, and so is the milestone itself in SetBlockers.
        var milestone = Milestone.Create(Project, "M1", blockedBy: [other, other]);
        Assert.Equal([other], milestone.BlockedBy);
        milestone.SetBlockers([milestone.Id, other]);
        Assert.Equal([other], milestone.BlockedBy);
        milestone.ClearDomainEvents();
        milestone.RemoveBlocker(MilestoneId.New());
        // Clearing an epic that was never set raises nothing.
        milestone.SetEpic(null);
        Assert.Empty(milestone.DomainEvents);
        milestone.RemoveBlocker(other);
        Assert.Empty(milestone.BlockedBy);
        Assert.IsType<MilestoneUpdated>(Assert.Single(milestone.DomainEvents));
    }

    [Theory]
    [InlineData(" ", 0)]
    [InlineData("ok", 4001)]
    public void Details_reject_a_blank_title_or_an_overlong_description(string title, int descriptionLength) =>
        Assert.Throws<DomainException>(() => Milestone.Create(Project, "M1").EditDetails(title, new string('d', descriptionLength), null, null));
}
