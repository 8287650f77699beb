/*
 * Returns a project's single conversation, creating it when absent: access is checked first, an
 * existing conversation's id comes back unchanged, otherwise a new one is built with the current
 * user's external id, added and saved.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Application.Abstractions.Persistence;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

public sealed record StartConversationCommand(ProjectId ProjectId, string Title) : ICommand<Guid>;

public sealed class StartConversationCommandHandler(
    IConversationRepository conversations,
    IProjectAccessPolicy access,
    ICurrentUser currentUser,
    IUnitOfWork unitOfWork) : ICommandHandler<StartConversationCommand, Guid>
{
    public async Task<Guid> HandleAsync(StartConversationCommand command, CancellationToken cancellationToken)
    {
        await access.EnsureCanAccessAsync(command.ProjectId, cancellationToken);
        // A project holds one conversation. Return that one rather than failing.
        var existing = await conversations.GetByProjectAsync(command.ProjectId, cancellationToken);
        if (existing is not null)
            return existing.Id.Value;

        // A null, empty or whitespace title becomes "Assistant"; any other title is trimmed, so "
        // Plan " is stored as "Plan".
        var title = string.IsNullOrWhiteSpace(command.Title) ? "Assistant" : command.Title.Trim();

        var conversation = Domain.Assistant.Conversation.Create(command.ProjectId, title, currentUser.ExternalId);

        conversations.Add(conversation);
        // Nothing persists until this save, and if it throws no id is returned.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        return conversation.Id.Value;
    }
}
