/*
 * Starts development of a milestone by validating the milestone and its open work, creating an
 * integration branch in the project's repository, and then recording a running DevelopmentRun with
 * one Implement job per work item in scheduler order. The checks run in a fixed order: access,
 * milestone ownership, no active run, open items, base branch. Those that throw all do so before
 * the branch is created. Changes are saved once, after the branch exists, realtime notifications
 * follow the save, and the new run's id is returned.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Providers;
using Codon.Application.Realtime;
using Codon.Contracts.Delivery;
using Codon.Contracts.Providers;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Application.Delivery;

public sealed class StartMilestoneDevelopmentCommandHandler(
    IMilestoneRepository milestones,
    IWorkItemRepository workItems,
    IDevelopmentRunRepository runs,
    IJobRepository jobs,
    IGitCodeReader reader,
    IGitCodeWriter writer,
    IProjectAccessPolicy access,
    ICurrentUser currentUser,
    IUnitOfWork unitOfWork,
    IRealtimeNotifier notifier) : ICommandHandler<StartMilestoneDevelopmentCommand, Guid>
{
    public async Task<Guid> HandleAsync(StartMilestoneDevelopmentCommand command, CancellationToken cancellationToken)
    {
        await access.EnsureCanAccessAsync(command.ProjectId, cancellationToken);

        var milestone = await milestones.GetAsync(command.MilestoneId, cancellationToken);
        // A milestone from another project is reported as not found, just like a missing one.
        if (milestone is null || milestone.ProjectId != command.ProjectId)
            throw new NotFoundException($"Milestone '{command.MilestoneId.Value}' was not found.");

        var existing = await runs.GetActiveByMilestoneAsync(command.MilestoneId, cancellationToken);
        if (existing is not null)
            throw new DomainException("This milestone is already in development.");

        // Only items of this milestone that are neither bugs nor done are scheduled.
        var items = (await workItems.ListByProjectAsync(command.ProjectId, cancellationToken))
            .Where(item => item.MilestoneId == command.MilestoneId
                && item.Type != WorkItemType.Bug
                && item.Status != WorkItemStatus.Done)
            .ToList();
        if (items.Count == 0)
            throw new DomainException("The milestone has no open work items to develop.");

        var branches = await reader.ListBranchesAsync(command.ProjectId.Value, cancellationToken);
        // The preference is a branch named main, then master, then whichever branch is flagged
        // default. For example, branches develop (default) and master give master.
        var baseBranch = branches.FirstOrDefault(branch => branch.Name == "main")?.Name
            ?? branches.FirstOrDefault(branch => branch.Name == "master")?.Name
            ?? branches.FirstOrDefault(branch => branch.IsDefault)?.Name
            ?? throw new DomainException("The repository has no main or master branch to develop from.");

        var integrationBranch = BranchNaming.IntegrationBranch(milestone.Title);
        await writer.CreateBranchAsync(command.ProjectId.Value, integrationBranch, baseBranch, cancellationToken);

        var run = DevelopmentRun.Create(command.ProjectId, command.MilestoneId, baseBranch, integrationBranch, currentUser.ExternalId);
        runs.Add(run);

        var ordered = DevelopmentScheduler.BuildOrder(items);
        // Each job's position in the scheduler's order is passed as its index, so three items get
        // 0, 1 and 2.
        for (var index = 0; index < ordered.Count; index++)
            jobs.Add(Job.Create(command.ProjectId, run.Id, ordered[index].Id, JobKind.Implement, index));

        // The run is marked running before the save, so it is first stored already in the running
        // state.
        run.MarkRunning();
        await unitOfWork.SaveChangesAsync(cancellationToken);
        await notifier.PublishAsync(command.ProjectId, "jobChanged", cancellationToken);
        await notifier.PublishProjectOverviewChangedAsync(command.ProjectId, cancellationToken);
        return run.Id.Value;
    }
}
