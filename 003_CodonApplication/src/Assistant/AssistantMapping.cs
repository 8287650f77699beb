/*
 * Copies domain run events, chat messages and conversations into contract view records, unwrapping
 * typed ids to raw values and turning kind and role enums into their names.
 */
using Codon.Contracts.Assistant;

namespace Codon.Application.Assistant;

/// <summary>Domain → Contracts. One place, not scattered through handlers.</summary>
internal static class AssistantMapping
{
    public static RunEventView ToView(this Domain.Assistant.RunEvent runEvent) => new(
        runEvent.RunId.Value,
        runEvent.Seq,
        runEvent.Kind.ToString(),
        runEvent.Text,
        runEvent.ToolName,
        runEvent.Data);

    /// <summary>
    /// The author comes from the caller rather than from the message, and a message without a run
    /// maps to a null run id.
    /// </summary>
    public static ChatMessageView ToView(this Domain.Assistant.ChatMessage message, ChatAuthor author) => new(
        message.Id.Value,
        message.Seq,
        message.Role.ToString(),
        message.Content,
        author,
        message.RunId?.Value,
        message.CreatedAt);

    public static ConversationSummary ToSummary(this Domain.Assistant.Conversation conversation) => new(
        conversation.Id.Value,
        conversation.Title,
        conversation.CreatedAt,
        conversation.UpdatedAt);
}
