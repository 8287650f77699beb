/*
 * Replaces a milestone's whole blocker list after an access check. Every requested id must be a
 * milestone of the same project or the milestone's own id; otherwise a single not-found error
 * lists all the unknown ids. The requested set is then checked against the project's milestones by
 * ValidateBlockers before it is stored and saved.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed class SetMilestoneBlockersCommandHandler(
    IMilestoneRepository milestones,
    IProjectAccessPolicy access,
    IUnitOfWork unitOfWork) : ICommandHandler<SetMilestoneBlockersCommand, Unit>
{
    public async Task<Unit> HandleAsync(SetMilestoneBlockersCommand command, CancellationToken cancellationToken)
    {
        var milestone = await milestones.GetAsync(command.MilestoneId, cancellationToken)
            ?? throw new NotFoundException($"Milestone '{command.MilestoneId.Value}' was not found.");
        await access.EnsureCanAccessAsync(milestone.ProjectId, cancellationToken);
        var candidates = await milestones.ListByProjectAsync(milestone.ProjectId, cancellationToken);
        // Distinct reports each unknown id once: for example, [X, X, Y] with neither in the
        // project gives "X, Y". The milestone's own id is never reported here.
        var unknown = command.BlockedBy
            .Distinct()
            .Where(id => id != milestone.Id && candidates.All(other => other.Id != id))
            .ToList();
        if (unknown.Count > 0)
        {
            throw new NotFoundException(
                "These milestone ids are not in this project: "
                + string.Join(", ", unknown.Select(id => id.Value)) + ".");
        }
        // Storing the whole set in one save is what keeps the graph acyclic: a
        // cycle is validated against the final set, never a transient state.
        var blockers = MilestonePlanning.ValidateBlockers(candidates, milestone.Id, command.BlockedBy);
        milestone.SetBlockers(blockers);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
