using System.Text.Json;
using Codon.Contracts.Assistant;
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Assistant;
using Codon.Domain.Common;
using Codon.Application.Realtime;

namespace Codon.Application.Assistant;

// ---------------- AnswerQuestion ----------------

/// <summary>The client's answers to a question the assistant asked in a conversation.</summary>
public sealed record AnswerQuestionCommand(ConversationId ConversationId, string QuestionId, IReadOnlyList<AssistantAnswer> Answers) : ICommand<Unit>;

/// <summary>
/// Resolves the client's answers to a pending question. Unblocks the SDK's <c>ask_user</c> callback
/// (<see cref="IAssistantQuestionCoordinator"/>) if the run is still live; otherwise it resumes with
/// the answers as the user's next message — so a question survives a restart or a lost connection.
/// </summary>
public sealed class AnswerQuestionCommandHandler : ICommandHandler<AnswerQuestionCommand, Unit>
{
    private readonly IConversationRepository conversations;
    private readonly IChatMessageRepository messages;
    private readonly IAgentRunRepository runs;
    private readonly IRunEventLog events;
    private readonly IRunEventPublisher publisher;
    private readonly IAssistantQuestionCoordinator coordinator;
    private readonly IRealtimeNotifier notifier;
    private readonly IUserDirectory directory;
    private readonly IAgentRunSignal signal;
    private readonly IProjectAccessPolicy access;
    private readonly ICurrentUser currentUser;
    private readonly IUnitOfWork unitOfWork;

    public AnswerQuestionCommandHandler(
        IConversationRepository conversations,
        IChatMessageRepository messages,
        IAgentRunRepository runs,
        IRunEventLog events,
        IRunEventPublisher publisher,
        IAssistantQuestionCoordinator coordinator,
        IRealtimeNotifier notifier,
        IUserDirectory directory,
        IAgentRunSignal signal,
        IProjectAccessPolicy access,
        ICurrentUser currentUser,
        IUnitOfWork unitOfWork)
    {
        this.conversations = conversations;
        this.messages = messages;
        this.runs = runs;
        this.events = events;
        this.publisher = publisher;
        this.coordinator = coordinator;
        this.notifier = notifier;
        this.directory = directory;
        this.signal = signal;
        this.access = access;
        this.currentUser = currentUser;
        this.unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(AnswerQuestionCommand command, CancellationToken cancellationToken)
    {
        var conversation = await this.conversations.GetAsync(command.ConversationId, cancellationToken)
            ?? throw new NotFoundException($"Conversation '{command.ConversationId.Value}' was not found.");

        await this.access.EnsureCanAccessAsync(conversation.ProjectId, cancellationToken);

        // The JSON is built once. The live callback and the timeline event therefore carry the
        // same payload.
        var json = JsonSerializer.Serialize(new AssistantAnswerSet(command.QuestionId, command.Answers));
        // An active run decides the path. With one, the answer goes to the waiting callback.
        // Without one, it is resumed as a new user message.
        var active = await this.runs.GetActiveAsync(conversation.Id, cancellationToken);
        if (active is not null)
        {
            // Live path: the executor is still waiting inside the SDK callback, so hand the answers
            // back to it as JSON. TryAnswer atomically "takes" the pending entry — a concurrent or
            // replayed submit gets false instead of signalling a run that has already moved on.
            if (!this.coordinator.TryAnswer(active.Id, command.QuestionId, json))
            {
                // No pending question with that id for this run: a stale or forged questionId (e.g.
                // a client that answered an older prompt), or the prompt was already answered/failed.
                throw new Domain.Common.DomainException("This question is no longer awaiting an answer.");
            }

            // Record the answer on the run's timeline, and tell any other open client that it's
            // answered (clears the prompt) and that the run is busy again (unlocks its controls).
            var answered = await this.events.AppendAsync(active.Id, RunEventKind.QuestionAnswered, data: json, cancellationToken: cancellationToken);
            // This is published after the append, so clients receive the event as it was stored.
            await this.publisher.PublishEventAsync(conversation.Id, answered.ToView(), cancellationToken);
            // Activity is re-derived after TryAnswer has taken the pending entry, so the answered
            // run no longer reads as waiting on the user.
            var liveActivity = await AssistantActivitySource.DeriveAsync(this.runs, this.coordinator, conversation.ProjectId, cancellationToken);
            await this.notifier.PublishAssistantActivityAsync(conversation.ProjectId, liveActivity, cancellationToken);
            // The live path adds no message and queues no run; the waiting run carries on with the
            // answers.
            return Unit.Value;
        }

        // Resume path (after a restart or a lost connection): queue the next run with the answers
        // as the new user message.
        await this.ResumeWithAnswersAsync(conversation, command.Answers, cancellationToken);
        return Unit.Value;
    }

    private async Task ResumeWithAnswersAsync(Conversation conversation, IReadOnlyList<AssistantAnswer> answers, CancellationToken cancellationToken)
    {
        // The next free sequence number places the answer message after every existing message.
        var seq = await this.messages.NextSequenceAsync(conversation.Id, cancellationToken);
        var message = ChatMessage.FromUser(conversation.Id, seq, this.currentUser.ExternalId, FormatAnswers(answers));
        this.messages.Add(message);

        var run = AgentRun.Queue(conversation.Id, conversation.ProjectId, this.currentUser.ExternalId);
        this.runs.Add(run);

        conversation.Touch();
        // The message and run are saved together before publishing and signalling, so clients and
        // the executor only see stored rows.
        await this.unitOfWork.SaveChangesAsync(cancellationToken);

        var author = await this.directory.GetAsync(this.currentUser.ExternalId, cancellationToken);
        await this.publisher.PublishMessageAsync(conversation.Id, message.ToView(author), cancellationToken);
        // Signalled last, after the message has gone out, so the new run starts from a history
        // that already holds the answers.
        this.signal.Signal(run.Id);
    }

    private static string FormatAnswers(IReadOnlyList<AssistantAnswer> answers)
    {
        // Header "Color", options ["Red","Blue"] and freeform " dark " give "Here are my
        // answers:\n- Color: Red, Blue — dark". An empty list gives the heading alone.
        var lines = new System.Text.StringBuilder("Here are my answers:");

        foreach (var answer in answers)
        {
            var parts = new List<string>();

            // Null or empty options add nothing. With no options and no freeform text, the line
            // reads "(no answer)".
            if (answer.SelectedOptions is { Count: > 0 })
            {
                parts.Add(string.Join(", ", answer.SelectedOptions));
            }

            if (!string.IsNullOrWhiteSpace(answer.FreeformText))
            {
                parts.Add(answer.FreeformText.Trim());
            }

            lines.Append("\n- ").Append(answer.Header).Append(": ").Append(parts.Count > 0 ? string.Join(" — ", parts) : "(no answer)");
        }

        return lines.ToString();
    }
}
