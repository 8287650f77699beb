using Codon.Domain.Assistant;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

/// <summary>Persistence for a project's chat conversation. Domain privacy keeps the conversation a
/// stable handle that application code can load by id together with the lifecycle paths it needs.</summary>
public interface IConversationRepository
{
    Task<Conversation> GetAsync(ConversationId id, CancellationToken cancellationToken = default);
    Task<Conversation> GetByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Conversation>> ListByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>Conversations with at least one message containing <paramref name="term"/>
    /// case- and accent-insensitively, newest first, at most <paramref name="limit"/> — the chat
    /// surface of the navigation search. Blank term or empty scope → empty.</summary>
    Task<IReadOnlyList<Conversation>> SearchAsync(IReadOnlyCollection<ProjectId> projectIds, string term, int limit, CancellationToken cancellationToken = default);

    void Add(Conversation conversation);
    /// <summary>
    /// Clear the conversation's messages first with
    /// IChatMessageRepository.RemoveByConversationAsync; that bulk delete runs before the
    /// conversation row goes.
    /// </summary>
    void Remove(Conversation conversation);
}
