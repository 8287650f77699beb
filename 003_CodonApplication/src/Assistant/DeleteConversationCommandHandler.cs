/*
 * Deletes a chat together with its runs and messages once the caller's access to the
 * conversation's project is confirmed. Deletion is refused while a run is active, then runs,
 * messages and the conversation are removed and saved in one SaveChangesAsync call.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Assistant;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

public sealed class DeleteConversationCommandHandler(
    IConversationRepository conversations,
    IChatMessageRepository messages,
    IAgentRunRepository runs,
    IProjectAccessPolicy access,
    IUnitOfWork unitOfWork) : ICommandHandler<DeleteConversationCommand, Unit>
{
    public async Task<Unit> HandleAsync(DeleteConversationCommand command, CancellationToken cancellationToken)
    {
        var conversation = await conversations.GetAsync(command.ConversationId, cancellationToken)
                           ?? throw new NotFoundException($"Conversation '{command.ConversationId.Value}' was not found.");
        await access.EnsureCanAccessAsync(conversation.ProjectId, cancellationToken);

        // An active run blocks deletion, so the caller has to cancel it first and only ended runs
        // reach the removal below.
        if (await runs.GetActiveAsync(conversation.Id, cancellationToken) is not null)
            throw new DomainException("The assistant is still responding. Stop the run before deleting this chat.");

        // Dependent runs and messages are removed first, then the conversation they point to.
        await runs.RemoveByConversationAsync(conversation.Id, cancellationToken);
        await messages.RemoveByConversationAsync(conversation.Id, cancellationToken);
        conversations.Remove(conversation);

        await unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
