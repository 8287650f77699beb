using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Application.Abstractions.Persistence;
using Codon.Domain.Assistant;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

/// <summary>
/// <b>Edit a chat message.</b> Only the user's OWN user message can be edited (an edit of someone else's
/// message, or of an assistant reply, is refused). An edit is the same as a new turn from that point:
/// everything AFTER the edited message is discarded (computed tool results with it — see
/// <see cref="Completion.ConversationContextBuilder"/>), the conversation's provider session resets
/// (its history was watermarked past the discarded turns), and a run is queued to reply to the new text.
///
/// Does NOT stream the discarded turns' <c>MessageRemoved</c> events to the UI.
/// </summary>
public sealed class EditMessageCommandHandler : ICommandHandler<EditMessageCommand, Guid>
{
    private readonly IConversationRepository conversations;
    private readonly IChatMessageRepository messages;
    private readonly IAgentRunRepository runs;
    private readonly IProjectAccessPolicy access;
    private readonly IAgentRunSignal signal;
    private readonly ICurrentUser currentUser;
    private readonly IUnitOfWork unitOfWork;

    public EditMessageCommandHandler(
        IConversationRepository conversations,
        IChatMessageRepository messages,
        IAgentRunRepository runs,
        IProjectAccessPolicy access,
        IAgentRunSignal signal,
        ICurrentUser currentUser,
        IUnitOfWork unitOfWork)
    {
        this.conversations = conversations;
        this.messages = messages;
        this.runs = runs;
        this.access = access;
        this.signal = signal;
        this.currentUser = currentUser;
        this.unitOfWork = unitOfWork;
    }

    public async Task<Guid> HandleAsync(EditMessageCommand command, CancellationToken cancellationToken)
    {
        // Trimming first makes whitespace-only text count as empty, and a null Text also lands on
        // the empty check.
        var text = command.Text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            throw new DomainException("A message cannot be empty.");
        }

        var conversation = await this.conversations.GetAsync(command.ConversationId, cancellationToken)
            ?? throw new NotFoundException($"Conversation '{command.ConversationId.Value}' was not found.");

        // Access is checked before any run or message of the conversation is read, so a caller
        // without access learns nothing past "not found".
        await this.access.EnsureCanAccessAsync(conversation.ProjectId, cancellationToken);

        // A single conversation runs one turn at a time — you can't edit while the assistant is still
        // answering. Wait for it to finish (the run panel's status is the source of truth).
        if (await this.runs.GetActiveAsync(conversation.Id, cancellationToken) is not null)
        {
            throw new DomainException("The assistant is still responding. Wait for it to finish before editing a message.");
        }

        // The message is fetched by id alone. The conversation check below stops an id from
        // another conversation being edited through this one.
        var message = await this.messages.GetAsync(command.MessageId, cancellationToken)
            ?? throw new NotFoundException($"Message '{command.MessageId.Value}' was not found.");

        // Only your own user messages. An edit of the assistant's reply isn't meaningful — edit the
        // user message that produced it instead.
        if (message.ConversationId != conversation.Id || message.Role != ChatRole.User || message.AuthorExternalId != this.currentUser.ExternalId)
        {
            throw new DomainException("Only your own messages can be edited.");
        }

        // The edit is a new turn from here: keep the messages BEFORE it, discard everything after
        // (their computed results go with them), reset the provider session (it was watermarked past
        // the discarded turns), update this message, and queue a run to answer the new text.
        message.Edit(text);
        // The cut-off is the edited message's Seq, so what is discarded follows sequence order.
        // The edit and the removal are only persisted together at SaveChanges below.
        await this.messages.RemoveAfterAsync(conversation.Id, message.Seq, cancellationToken);

        // Seq 0 is the conversation's first message, and the title is derived from it, so editing
        // it re-derives the title.
        if (message.Seq == 0)
        {
            conversation.Rename(DeriveTitle(text));
        }

        conversation.ResetAgentSession();
        var run = AgentRun.Queue(conversation.Id, conversation.ProjectId, this.currentUser.ExternalId);
        this.runs.Add(run);
        conversation.Touch();
        // Everything above is saved in one SaveChanges. The run is signalled only afterwards, so
        // the executor is woken for a run that is already stored.
        await this.unitOfWork.SaveChangesAsync(cancellationToken);

        this.signal.Signal(run.Id);
        // Returns the queued run's id, not the message's, so the caller can follow the reply.
        return run.Id.Value;
    }

    private static string DeriveTitle(string text)
    {
        // Text is already trimmed and non-empty, so the first line is never empty.
        var firstLine = text.Split('\n', 2)[0].Trim();
        // A title over 60 characters is cut to 57 plus "…". A 100-character first line becomes at
        // most 58 characters, fewer if the cut leaves trailing spaces.
        return firstLine.Length <= 60 ? firstLine : firstLine[..57].TrimEnd() + "…";
    }
}

/// <summary>
/// <b>Delete a chat message</b> — yours or the assistant's. The conversation's SDK session is keyed
/// on the message count, so the watermark is cleared: the next turn re-hydrates the (now shorter)
/// history rather than resuming past the deleted message.
///
/// Does NOT stream <c>MessageRemoved</c> to the UI; the client refetches the thread locally.
/// </summary>
public sealed class DeleteMessageCommandHandler : ICommandHandler<DeleteMessageCommand, Unit>
{
    private readonly IConversationRepository conversations;
    private readonly IChatMessageRepository messages;
    private readonly IAgentRunRepository runs;
    private readonly IProjectAccessPolicy access;
    private readonly ICurrentUser currentUser;
    private readonly IUnitOfWork unitOfWork;

    public DeleteMessageCommandHandler(
        IConversationRepository conversations,
        IChatMessageRepository messages,
        IAgentRunRepository runs,
        IProjectAccessPolicy access,
        ICurrentUser currentUser,
        IUnitOfWork unitOfWork)
    {
        this.conversations = conversations;
        this.messages = messages;
        this.runs = runs;
        this.access = access;
        this.currentUser = currentUser;
        this.unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(DeleteMessageCommand command, CancellationToken cancellationToken)
    {
        var conversation = await this.conversations.GetAsync(command.ConversationId, cancellationToken)
            ?? throw new NotFoundException($"Conversation '{command.ConversationId.Value}' was not found.");

        // Access comes before the active-run check, so a caller without access cannot learn
        // whether the conversation is busy.
        await this.access.EnsureCanAccessAsync(conversation.ProjectId, cancellationToken);

        // This is the same one-turn-at-a-time rule as editing: no deletes while a run is active.
        if (await this.runs.GetActiveAsync(conversation.Id, cancellationToken) is not null)
        {
            throw new DomainException("The assistant is still responding. Wait for it to finish before deleting a message.");
        }

        var message = await this.messages.GetAsync(command.MessageId, cancellationToken)
            ?? throw new NotFoundException($"Message '{command.MessageId.Value}' was not found.");

        // A message from another conversation answers as not found, the same as a missing id.
        if (message.ConversationId != conversation.Id)
        {
            throw new NotFoundException($"Message '{command.MessageId.Value}' was not found.");
        }

        // Assistant messages can be deleted by anyone with project access. Any other message needs
        // the caller to be its author.
        if (message.Role != ChatRole.Assistant && message.AuthorExternalId != this.currentUser.ExternalId)
        {
            throw new DomainException("You can only delete your own messages or the assistant's.");
        }

        this.messages.Remove(message);
        // Removing any message, the assistant's included, changes the history the session was
        // keyed on, so the session always resets.
        conversation.ResetAgentSession();
        conversation.Touch();
        await this.unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
