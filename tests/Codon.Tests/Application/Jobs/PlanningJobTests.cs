/*
 * Runs the planning commands through JobHost for board cards and for milestones and epics. It
 * checks lane placement, positions, optimistic versions, access refusal, epic links, blocking
 * milestones and the state after closing.
 */
using Codon.Application.Abstractions;
using Codon.Application.Access;
using Codon.Application.Planning;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Tests.Application.Jobs;

public class PlanningJobTests
{
    private readonly JobHost host = new();
    private static readonly ProjectId P = JobHost.Project;

    [Fact]
    public async Task Work_items_are_added_edited_and_moved_on_the_board()
    {
        // Created with the default status, the first item is counted in the Open lane the second joins.
        var first = new WorkItemId(await host.Send(new CreateWorkItemCommand(P, "Login", "form", WorkItemType.Task, Priority.None)));
        // AddWorkItemCommand places the item directly in the Open lane.
        var second = new WorkItemId(await host.Send(new AddWorkItemCommand(P, WorkItemStatus.Open, "Logout", "")));
        // The edit at expected version 1 raises the card to version 2; the same stale version
        // later conflicts.
        await host.Send(new EditWorkItemDetailsCommand(second, "Sign out", "button", WorkItemType.Bug, Priority.None, 3, null, [], ExpectedVersion: 1));
        // Moves the first item to position 0 of InProgress, leaving only the second card in Open.
        await host.Send(new MoveWorkItemCommand(first, WorkItemStatus.InProgress, 0));

        var lanes = (await host.Query(new GetProjectBoardQuery(P))).Lanes.ToDictionary(l => l.Status);
        var card = Assert.Single(lanes["Open"].Items);
        // The card keeps position 1 after the first item leaves; Open is not renumbered.
        Assert.Equal(("Sign out", "Bug", 1, 2), (card.Title, card.Type, card.Position, card.Version));
        Assert.Equal(first.Value, Assert.Single(lanes["InProgress"].Items).Id);

        await Assert.ThrowsAsync<WorkItemVersionConflictException>(() =>
            host.Send(new EditWorkItemDetailsCommand(second, "Stale", "", null, null, null, null, [], ExpectedVersion: 1)));
        // Denial is checked last because Allowed stays false for the rest of this host.
        host.Allowed = false;
        await Assert.ThrowsAsync<AccessDeniedException>(() => host.Send(new MoveWorkItemCommand(first, WorkItemStatus.Done, 0)));
    }

    [Fact]
    public async Task Milestones_and_epics_are_planned_and_listed()
    {
        var epic = await host.Send(new CreateWorkItemCommand(P, "Accounts", "", WorkItemType.Epic, Priority.None));
        var item = await host.Send(new CreateWorkItemCommand(P, "Login", "", WorkItemType.Task, Priority.None));
        // M1 links the epic; M2 lists M1 in its blocked-by set.
        var first = await host.Send(new CreateMilestoneCommand(P, "M1", null, null, null, new WorkItemId(epic), []));
        var second = await host.Send(new CreateMilestoneCommand(P, "M2", "later", null, null, null, [new MilestoneId(first)]));
        await host.Send(new AssignWorkItemToMilestoneCommand(new WorkItemId(item), new MilestoneId(first)));
        await host.Send(new CloseMilestoneCommand(new MilestoneId(second)));

        // Only Epic-type items are listed as epics.
        Assert.Equal([new(epic, "Accounts")], await host.Query(new ListEpicsQuery(P)));
        var milestones = await host.Query(new ListMilestonesQuery(P));
        var m1 = milestones.Single(m => m.Id == first);
        Assert.Equal(("Accounts", 1), (m1.EpicTitle, m1.TotalItems));
        var m2 = milestones.Single(m => m.Id == second);
        // A closed milestone reports "Delivered".
        Assert.Equal(("Delivered", first), (m2.State, Assert.Single(m2.BlockedBy)));
        // Linking a Task as a milestone's epic fails with NotFoundException, as if no such epic
        // existed.
        await Assert.ThrowsAsync<NotFoundException>(() =>
            host.Send(new CreateMilestoneCommand(P, "M3", null, null, null, new WorkItemId(item), [])));
    }
}
