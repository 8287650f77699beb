/*
 * Builds the detail view for one conversation: its transcript with each author resolved, the
 * active run with the events it has recorded so far, and the events of ended runs. A missing
 * conversation yields null, and access to the project is checked before any messages or runs are
 * read.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Assistant;
using Codon.Domain.Assistant;

namespace Codon.Application.Assistant;

/// <summary>The open conversation — transcript plus the live run, if one is streaming.</summary>
public sealed class GetConversationQueryHandler(
    IConversationRepository conversations,
    IChatMessageRepository messages,
    IAgentRunRepository runs,
    IRunEventLog events,
    IUserDirectory directory,
    IProjectAccessPolicy access) : IQueryHandler<GetConversationQuery, ConversationDetail?>
{
    public async Task<ConversationDetail?> HandleAsync(GetConversationQuery query, CancellationToken cancellationToken)
    {
        var conversation = await conversations.GetAsync(query.ConversationId, cancellationToken);
        // A missing conversation returns null here, whereas the command handlers throw
        // NotFoundException for the same case.
        if (conversation is null) return null;

        await access.EnsureCanAccessAsync(conversation.ProjectId, cancellationToken);

        var transcript = await messages.ListByConversationAsync(conversation.Id, cancellationToken);

        // One user directory hit per distinct author, however long the history is.
        var authors = new Dictionary<string, ChatAuthor?>(StringComparer.Ordinal);
        // Messages with no author external id are skipped here and map with a null author below.
        // For example, ten messages from two users cost two directory calls.
        foreach (var externalId in transcript.Where(m => m.AuthorExternalId is not null)
                     .Select(m => m.AuthorExternalId!).Distinct())
            authors[externalId] = await directory.GetAsync(externalId, cancellationToken);

        var messageViews = transcript
            .Select(message => message.AuthorExternalId is not null
                               && authors.TryGetValue(message.AuthorExternalId, out var author)
                ? AssistantMapping.ToView(message, author)
                : AssistantMapping.ToView(message, null))
            .ToList();

        // An in-flight run renders its persisted events and streams the rest.
        ActiveRunView? activeRun = null;
        var activeEvents = Array.Empty<RunEventView>() as IReadOnlyList<RunEventView>;
        AgentRunId? activeRunId = null;
        // SendMessageCommandHandler refuses a new message while a run is active, so one
        // conversation has at most one active run through that path.
        if (await runs.GetActiveAsync(conversation.Id, cancellationToken) is { } active)
        {
            activeRunId = active.Id;
            activeRun = new ActiveRunView(active.Id.Value, active.Status.ToString());
            // Passing 0 asks for the run's events from its start, so the view can render
            // everything recorded before live streaming continues.
            var persisted = await events.ListSinceAsync(active.Id, 0, cancellationToken);
            activeEvents = [.. persisted.Select(runEvent => AssistantMapping.ToView(runEvent))];
        }

        // Every ended run's events travel with the detail, so its history stays expandable.
        var ended = await runs.ListEndedByConversationAsync(conversation.Id, cancellationToken);
        // Run ids from messages and from ended runs are merged and deduplicated, and the active
        // run is left out so its events are not also sent in the history. For example, messages
        // tied to runs A and B plus ended runs B and C give A, B, C.
        var historyIds = transcript
            .Where(message => message.RunId is { } id && id != activeRunId)
            .Select(message => message.RunId!.Value)
            .Concat(ended.Select(run => run.Id))
            .Distinct()
            .ToList();
        var history = await events.ListDetailByRunsAsync(historyIds, cancellationToken);
        var endedRunEvents = history.Select(AssistantMapping.ToView).ToList();

        // Only cancelled runs and runs with an unanswered pending question get an EndedRunView;
        // other ended runs contribute events but no entry here.
        var endedRuns = ended
            .Where(run => run.Status == AgentRunStatus.Cancelled
                          || PendingQuestions.HasUnanswered(history, run.Id))
            .Select(run => new EndedRunView(run.Id.Value, run.Status.ToString(), run.Error, run.CreatedAt))
            .ToList();

        return new ConversationDetail(
            conversation.Id.Value,
            conversation.Title,
            messageViews,
            activeRun,
            activeEvents,
            endedRunEvents,
            endedRuns,
            conversation.ContextUsedTokens,
            conversation.ContextLimitTokens);
    }
}
