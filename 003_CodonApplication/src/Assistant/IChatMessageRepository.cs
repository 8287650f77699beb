using Codon.Domain.Assistant;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

/// <summary>Persistence for the project chat's turns, newest/oldest handled by the caller. Domain privacy
/// keeps messages addressed by id while exposing only the persistence behaviours the use cases need.</summary>
public interface IChatMessageRepository
{
    /// <summary>
    /// Take Seq from NextSequenceAsync. A value computed in memory can collide once an edit or
    /// retry has removed intermediate messages.
    /// </summary>
    void Add(ChatMessage message);
    /// <summary>
    /// Removing a message leaves a gap in Seq. NextSequenceAsync goes one past the highest stored,
    /// so gaps below the highest are never refilled.
    /// </summary>
    void Remove(ChatMessage message);
    Task<ChatMessage> GetAsync(ChatMessageId id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Loads the whole conversation. RemoveAfterAsync and RemoveByConversationAsync delete in bulk
    /// without loading anything.
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> ListByConversationAsync(ConversationId conversationId, CancellationToken cancellationToken = default);

    /// <summary>Removes every message of the conversation with <c>Seq</c> greater than <paramref name="seq"/>,
    /// in one bulk delete — the retract half of an edit-and-resend, cutting the superseded tail off.</summary>
    Task RemoveAfterAsync(ConversationId conversationId, long seq, CancellationToken cancellationToken = default);

    /// <summary>Removes every message of the conversation, in one bulk delete — the clear half of
    /// deleting a conversation, before the conversation row itself goes.</summary>
    Task RemoveByConversationAsync(ConversationId conversationId, CancellationToken cancellationToken = default);

    /// <summary>Allocates the next free <c>Seq</c> for a conversation in the database — one past the
    /// highest stored, so it holds even after an intermediate message is removed by an edit or a retry.</summary>
    Task<long> NextSequenceAsync(ConversationId conversationId, CancellationToken cancellationToken = default);

    /// <summary>Chat messages containing <paramref name="term"/> case- and accent-insensitively, most
    /// recently sent first, at most <paramref name="limit"/> — the conversation rows behind the search.
    /// Blank term or empty scope → empty. The raw-content pull is bounded against the query's per-platform
    /// fold so an accent-only match never loses the cap to a recent non-matcher, and the message
    /// timestamp orders before the cap.</summary>
    Task<IReadOnlyList<ChatMessageMatch>> SearchAsync(IReadOnlyCollection<ProjectId> projectIds, string term, int limit, CancellationToken cancellationToken = default);
}
