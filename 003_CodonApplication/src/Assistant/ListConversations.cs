/*
 * Lists a project's conversations as contract summaries: the handler first checks project access,
 * then loads that project's conversations and maps each one through ToSummary.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Assistant;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

public sealed record ListConversationsQuery(ProjectId ProjectId) : IQuery<IReadOnlyList<ConversationSummary>>;

public sealed class ListConversationsQueryHandler(
    IConversationRepository conversations,
    IProjectAccessPolicy access) : IQueryHandler<ListConversationsQuery, IReadOnlyList<ConversationSummary>>
{
    public async Task<IReadOnlyList<ConversationSummary>> HandleAsync(
        ListConversationsQuery query,
        CancellationToken cancellationToken)
    {
        // Access is checked before loading, so nothing is read for a caller the policy rejects.
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        var list = await conversations.ListByProjectAsync(query.ProjectId, cancellationToken);
        var summaries = new List<ConversationSummary>();
        summaries.AddRange(list.Select(conversation => conversation.ToSummary()));
        // The list comes back read-only, and a project with no conversations gives an empty list.
        return summaries.AsReadOnly();
    }
}
