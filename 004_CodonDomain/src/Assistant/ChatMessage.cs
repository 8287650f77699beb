using Codon.Domain.Common;

namespace Codon.Domain.Assistant;

/// <summary>Who wrote a chat message. Its name is what clients receive as the message's role.</summary>
public enum ChatRole
{
    User,
    Assistant,
}

/// <summary>
/// One turn of a <see cref="Conversation"/>. Seq orders the transcript; the repository hands it
/// out, so it is taken as given here.
/// </summary>
public sealed class ChatMessage
{
    private ChatMessage()
    {
    }

    public ChatMessageId Id { get; private init; }
    public ConversationId ConversationId { get; private init; }
    public long Seq { get; private init; }
    public ChatRole Role { get; private init; }
    public string Content { get; private set; } = null!;

    /// <summary>The user who wrote it; null for the assistant's replies.</summary>
    public string? AuthorExternalId { get; private init; }

    /// <summary>The run that produced it; null for user messages.</summary>
    public AgentRunId? RunId { get; private init; }

    public DateTimeOffset CreatedAt { get; private init; }

    public static ChatMessage FromUser(ConversationId conversationId, long seq, string authorExternalId, string content) =>
        new()
        {
            Id = ChatMessageId.New(),
            ConversationId = conversationId,
            Seq = seq,
            Role = ChatRole.User,
            AuthorExternalId = Guard.NotBlank(authorExternalId, nameof(authorExternalId)),
            Content = Guard.NotBlank(content, nameof(content)),
            CreatedAt = DateTimeOffset.UtcNow,
        };

    /// <summary>Replaces the text; Seq and CreatedAt stay, so the message keeps its place.</summary>
    public void Edit(string content) => Content = Guard.NotBlank(content, nameof(content));
}
