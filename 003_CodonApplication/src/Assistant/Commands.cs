using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Delivery;
using Codon.Contracts.Assistant;
using Codon.Domain.Assistant;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Microsoft.Extensions.Options;

namespace Codon.Application.Assistant;

/// <summary>
/// Tab message → runs the assistant turn. The message lands first so the chat reflects it at
/// once, then a run is queued and handed to the worker, and the run's id comes back. It
/// is a task lane — it never waits for the model's answer.
/// </summary>
public sealed record SendMessageCommand(ConversationId ConversationId, string Text)
    : ICommand<Guid/*AgentRunId*/>;

/// <remarks>
/// Existence check (<paramref name="ConversationId"/>) then an append with the project it
/// belongs to — a write on the conversation's project, read inside the handler.
/// </remarks>
public sealed class SendMessageCommandHandler(
    IConversationRepository conversations,
    IChatMessageRepository messages,
    IAgentRunRepository runs,
    IProjectSettingsRepository settings,
    IUserDirectory directory,
    IRunEventPublisher publisher,
    IAgentRunSignal signal,
    IProjectAccessPolicy access,
    ICurrentUser currentUser,
    IUnitOfWork unitOfWork) : ICommandHandler<SendMessageCommand, Guid>
{
    public async Task<Guid> HandleAsync(SendMessageCommand command, CancellationToken cancellationToken)
    {
        // Null and whitespace-only text are both refused. The trimmed text is what gets stored and
        // titled.
        var text = command.Text?.Trim();
        if (string.IsNullOrEmpty(text))
            throw new DomainException("A message cannot be empty.");

        var conversation = await conversations.GetAsync(command.ConversationId, cancellationToken)
                           ?? throw new NotFoundException($"Conversation '{command.ConversationId.Value}' was not found.");
        await access.EnsureCanAccessAsync(conversation.ProjectId, cancellationToken);

        // One run per conversation: a new message is refused until the one already running
        // finishes or is stopped, rather than queueing a second run that races it.
        if (await runs.GetActiveAsync(conversation.Id, cancellationToken) is not null)
            throw new DomainException("The assistant is still responding. Wait for it to finish before sending another message.");

        // Settings may be missing. In that case the autopilot budget is left untouched.
        var settingsForUsage = await settings.GetAsync(conversation.ProjectId, cancellationToken);

        // Sending a message is an explicit "re-check dependencies" — it refills the autopilot budget.
        if (settingsForUsage is not null && settingsForUsage.AutopilotIterations > 0)
            settingsForUsage.ResetAutopilotIterations();
        // A sequence of 0 means the transcript is empty, which is what the title step below relies
        // on.
        var sequence = await messages.NextSequenceAsync(conversation.Id, cancellationToken);
        var message = ChatMessage.FromUser(conversation.Id, sequence, currentUser.ExternalId, text);
        messages.Add(message);

        // The first message names the chat. The user can rename it afterwards and that sticks —
        // this only ever runs when the transcript is empty.
        if (sequence == 0) conversation.Rename(DeriveTitle(text));

        // The message and the queued run are committed by the same save.
        var run = AgentRun.Queue(conversation.Id, conversation.ProjectId, currentUser.ExternalId);
        runs.Add(run);
        conversation.Touch();
        // Publishing and signalling happen only after this commit, so listeners and the worker
        // find the rows stored.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        // The published message carries its author as the directory knows them.
        var author = await directory.GetAsync(currentUser.ExternalId, cancellationToken);
        await publisher.PublishMessageAsync(conversation.Id, AssistantMapping.ToView(message, author), cancellationToken);

        // The worker is woken last, once the run exists in storage. The caller gets the run id,
        // not an answer.
        signal.Signal(run.Id);
        return run.Id.Value;
    }

    /// <summary>
    /// Only the first line counts, and Trim drops a trailing '\r'. A line of up to 60 characters is
    /// kept whole. An 80-character line becomes its first 57 characters, trailing spaces removed,
    /// plus "…", so 58 characters at most.
    /// </summary>
    private static string DeriveTitle(string text)
    {
        var firstLine = text.Split('\n', 2)[0].Trim();
        return firstLine.Length <= 60 ? firstLine : firstLine[..57].TrimEnd() + "…";
    }
}

public sealed record EditMessageCommand(ConversationId ConversationId, ChatMessageId MessageId, string Text) : ICommand<Guid/*AgentRunId*/>;

public sealed record DeleteMessageCommand(ConversationId ConversationId, ChatMessageId MessageId) : ICommand<Unit>;

/// <summary>Stop the chat's running assistant turn, whatever the model is mid-way through.</summary>
public sealed record CancelRunCommand(AgentRunId RunId) : ICommand<Unit>;
