using Codon.Domain.Common;

namespace Codon.Domain.Assistant;

/// <summary>
/// A project's chat with the assistant. A project holds one conversation; its turns are
/// <see cref="ChatMessage"/> rows and its replies are <see cref="AgentRun"/>s.
/// </summary>
public sealed class Conversation : AggregateRoot<ConversationId>, IProjectScoped
{
    private Conversation()
    {
    }

    public ProjectId ProjectId { get; private init; }
    public string? Title { get; private set; }
    public string CreatedByExternalId { get; private init; } = null!;
    public DateTimeOffset CreatedAt { get; private init; }

    /// <summary>Moved forward by every change to the transcript, so lists sort by activity.</summary>
    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>
    /// The provider session the assistant resumes, and the message count its history was
    /// watermarked at. Null until a run has started a session, and again after a reset.
    /// </summary>
    public string? AgentSessionId { get; private set; }
    public long? AgentSessionWatermark { get; private set; }

    /// <summary>How much of the model's context window the session has used, as last reported.</summary>
    public long? ContextUsedTokens { get; private set; }
    public long? ContextLimitTokens { get; private set; }

    public static Conversation Create(ProjectId projectId, string title, string createdByExternalId)
    {
        var now = DateTimeOffset.UtcNow;
        return new Conversation
        {
            Id = new ConversationId(Guid.CreateVersion7()),
            ProjectId = projectId,
            Title = Guard.NotBlank(title, nameof(title)),
            CreatedByExternalId = Guard.NotBlank(createdByExternalId, nameof(createdByExternalId)),
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    /// <summary>The title is trimmed; a blank title is refused.</summary>
    public void Rename(string title)
    {
        Title = Guard.NotBlank(title, nameof(title));
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void Touch() => UpdatedAt = DateTimeOffset.UtcNow;

    /// <summary>
    /// Forgets the provider session after the transcript was cut or edited: its history no longer
    /// matches, so the next turn re-hydrates from the stored messages. The context figures belong
    /// to that session and go with it.
    /// </summary>
    public void ResetAgentSession()
    {
        AgentSessionId = null;
        AgentSessionWatermark = null;
        ContextUsedTokens = null;
        ContextLimitTokens = null;
    }
}
