using Codon.Contracts.Assistant;
using Codon.Domain.Assistant;

namespace Codon.Application.Assistant;

/// <summary>Fans a just-persisted run event out to the live chat surface — the third delivery
/// channel, beside the durable log and the one-shot client storage: live subscribers of the
/// conversation's detail group see the event the moment it lands (the turn-detail trace while a run
/// streams, and the chat's progress disclosure count). Publishing is best-effort advice, like every
/// surface event: a dropped publish only delays a subscriber to its next catch-up read, and a
/// subscriber that connects after a publish is already covered by the post-subscribe fetch.</summary>
public interface IRunEventPublisher
{
    /// <param name="conversationId">Publishing fans out SignalR's per-group send and throws on a
    /// genuine hub failure, just like the token/archive publishers — a caller that's mid-handler
    /// (transaction not yet committed) can wrap the call in a try/catch to keep the outer commit
    /// from being rolled back by a hub failure, but must NOT swallow it in catch alone: see
    /// CopilotAgentService's explicit per-event catches, each paired with a log line and a comment
    /// for why swallowing is the right call there rather than the bare convention.</param>
    Task PublishEventAsync(ConversationId conversationId, RunEventView runEvent, CancellationToken cancellationToken = default);

    /// <summary>Fans a persisted conversation message, projected with its author, to the live chat
    /// surface — the user's own message the moment they send it, which ships GENERIC and only becomes
    /// redactable when the assistant's personal-scope verdict lands, handing off by id (the authored
    /// collection is keyed by remote id; the optimistic preview's PreviewId names what to replace).</summary>
    Task PublishMessageAsync(ConversationId conversationId, ChatMessageView message, CancellationToken cancellationToken = default);
}
