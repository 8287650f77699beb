/*
 * Edits a milestone's title, description, dates and epic. It loads the milestone, failing with
 * not-found if it is missing, and checks access to its project. The epic id is validated against
 * the project's work items before the edit is applied and saved in one call.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;

namespace Codon.Application.Planning;

public sealed class EditMilestoneDetailsCommandHandler(
    IMilestoneRepository milestones,
    IWorkItemRepository workItems,
    IProjectAccessPolicy access,
    IUnitOfWork unitOfWork) : ICommandHandler<EditMilestoneDetailsCommand, Unit>
{
    public async Task<Unit> HandleAsync(EditMilestoneDetailsCommand command, CancellationToken cancellationToken)
    {
        var milestone = await milestones.GetAsync(command.MilestoneId, cancellationToken)
            ?? throw new NotFoundException($"Milestone '{command.MilestoneId.Value}' was not found.");
        await access.EnsureCanAccessAsync(milestone.ProjectId, cancellationToken);
        // Validation runs before EditDetails, so if it throws, the milestone is left untouched and
        // nothing is saved.
        await MilestonePlanning.ValidateEpicAsync(workItems, milestone.ProjectId, command.EpicId, cancellationToken);
        milestone.EditDetails(
            command.Title,
            command.Description,
            MilestonePlanning.Dates(command.Start, command.End),
            command.EpicId);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
