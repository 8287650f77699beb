/*
 * Answers a global search by trimming the query, listing every project the resolved git provider
 * returns, and running five repository searches limited to those project ids. Each result set
 * becomes a group of hits labelled with its project's name, and a group with no hits is left out,
 * so an empty group list means either nothing matched or the term was too short. Work item and
 * milestone hits record whether the term was in the title or fall back to a description snippet.
 * Conversation title and message matches merge into one group, and job hits carry only the work
 * item title.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Assistant;
using Codon.Application.Providers;
using Codon.Contracts.Search;
using Codon.Domain.Common;

namespace Codon.Application.Search;

/// <summary>Searches work items, milestones, jobs and conversations across every project.</summary>
public sealed record SearchGlobalQuery(string RawQuery) : IQuery<SearchResults>;

/// <summary>Fans one search out over every project the provider can see.</summary>
public sealed class SearchGlobalQueryHandler : IQueryHandler<SearchGlobalQuery, SearchResults>
{
    /// <summary>
    /// Length is checked after trimming, so " a " becomes "a" (length 1) and returns an empty
    /// result without calling the provider or any repository.
    /// </summary>
    private const int MinQueryLength = 2;
    /// <summary>
    /// Applied to each repository call. The conversation group merges two calls, so it can hold up
    /// to 40 hits.
    /// </summary>
    private const int MaxResultsPerGroup = 20;

    private readonly IGitProviderFactory _providers;
    private readonly IWorkItemRepository _workItems;
    private readonly IMilestoneRepository _milestones;
    private readonly IConversationRepository _conversations;
    private readonly IChatMessageRepository _chatMessages;
    private readonly IJobRepository _jobs;

    public SearchGlobalQueryHandler(
        IGitProviderFactory providers,
        IWorkItemRepository workItems,
        IMilestoneRepository milestones,
        IConversationRepository conversations,
        IChatMessageRepository chatMessages,
        IJobRepository jobs)
    {
        _providers = providers;
        _workItems = workItems;
        _milestones = milestones;
        _conversations = conversations;
        _chatMessages = chatMessages;
        _jobs = jobs;
    }

    public async Task<SearchResults> HandleAsync(SearchGlobalQuery query, CancellationToken cancellationToken)
    {
        var term = query.RawQuery.Trim();
        if (term.Length < MinQueryLength)
        {
            return new SearchResults(term, []);
        }

        // Materialised once so that the count check and the two projections below do not enumerate
        // the provider result again.
        var projects = (await _providers.Resolve().ListProjectsAsync(cancellationToken)).ToList();
        if (projects.Count == 0)
        {
            return new SearchResults(term, []);
        }

        var projectIds = projects.Select(project => new ProjectId(project.ExternalId)).ToList();
        // Every hit looks up its project name here by indexer, so a repository row from a project
        // outside this list would throw. ToDictionary also throws if two projects share an
        // ExternalId.
        var names = projects.ToDictionary(project => project.ExternalId, project => project.Name);

        // The five searches run one after another; each finishes before the next starts.
        var items = await _workItems.SearchAsync(projectIds, term, MaxResultsPerGroup, cancellationToken);
        var milestoneMatches = await _milestones.SearchAsync(projectIds, term, MaxResultsPerGroup, cancellationToken);
        var conversationMatches = await _conversations.SearchAsync(projectIds, term, MaxResultsPerGroup, cancellationToken);
        var messageMatches = await _chatMessages.SearchAsync(projectIds, term, MaxResultsPerGroup, cancellationToken);
        var jobs = await _jobs.SearchAsync(projectIds, term, MaxResultsPerGroup, cancellationToken);

        var groups = new List<SearchGroup>();

        var workHits = items
            .Select(item =>
            {
                // When the title contains the term, no snippet is built. Otherwise Snippet scans
                // the description and yields null if the term is not there either.
                var inTitle = item.Title.Contains(term, StringComparison.OrdinalIgnoreCase);
                return new SearchHit(
                    item.Id.Value,
                    item.ProjectId.Value,
                    names[item.ProjectId.Value],
                    item.Title,
                    inTitle ? null : Snippet(item.Description, term),
                    item.Status.ToString(),
                    inTitle ? "Title" : "Description");
            })
            .ToList();
        if (workHits.Count > 0)
        {
            groups.Add(new SearchGroup("WorkItems", "Work items", workHits));
        }

        var milestoneHits = milestoneMatches
            .Select(milestone =>
            {
                var inTitle = milestone.Title.Contains(term, StringComparison.OrdinalIgnoreCase);
                return new SearchHit(
                    milestone.Id.Value,
                    milestone.ProjectId.Value,
                    names[milestone.ProjectId.Value],
                    milestone.Title,
                    inTitle ? null : Snippet(milestone.Description, term),
                    milestone.State.ToString(),
                    inTitle ? "Title" : "Description");
            })
            .ToList();
        if (milestoneHits.Count > 0)
        {
            groups.Add(new SearchGroup("Milestones", "Milestones", milestoneHits));
        }

        // Groups are added in a fixed order: work items, milestones, conversations, jobs.
        var conversationHits = ConversationHits(conversationMatches, messageMatches, names, term);
        if (conversationHits.Count > 0)
        {
            groups.Add(new SearchGroup("Conversations", "Conversations", conversationHits));
        }

        // Job hits never carry a snippet and are always labelled "Title", using the linked work
        // item's title.
        var jobHits = jobs
            .Select(match => new SearchHit(
                match.Job.Id.Value,
                match.Job.ProjectId.Value,
                names[match.Job.ProjectId.Value],
                match.WorkItemTitle,
                null,
                match.Job.Status.ToString(),
                "Title"))
            .ToList();
        if (jobHits.Count > 0)
        {
            groups.Add(new SearchGroup("Jobs", "Jobs", jobHits));
        }

        return new SearchResults(term, groups);
    }

    /// <summary>
    /// A conversation can match by its stored title, by message content, or both. Both
    /// come back as one group, each conversation once, the title match ranked first.
    /// </summary>
    private static List<SearchHit> ConversationHits(
        IReadOnlyList<Codon.Domain.Assistant.Conversation> titleMatches,
        IReadOnlyList<ChatMessageMatch> messageMatches,
        IReadOnlyDictionary<string, string> names,
        string term)
    {
        // Keyed by conversation id so each conversation yields at most one hit. Title matches go
        // in first and so win over message matches.
        var hits = new Dictionary<Guid, SearchHit>();

        foreach (var conversation in titleMatches)
        {
            hits[conversation.Id.Value] = new SearchHit(
                conversation.Id.Value,
                conversation.ProjectId.Value,
                names[conversation.ProjectId.Value],
                conversation.Title,
                null,
                string.Empty,
                "Title");
        }

        // One hit per conversation: the title match already covers it, and two hits for
        // the same conversation would be noise rather than signal.
        foreach (var match in messageMatches)
        {
            // A later message from an already-seen conversation is skipped, so only the first
            // matching message supplies the snippet. Messages without a loaded conversation are
            // skipped because the title and project come from it.
            if (hits.ContainsKey(match.ConversationId.Value) || match.Conversation is null)
            {
                continue;
            }

            hits[match.ConversationId.Value] = new SearchHit(
                match.ConversationId.Value,
                match.Conversation.ProjectId.Value,
                names[match.Conversation.ProjectId.Value],
                match.Conversation.Title,
                Snippet(match.Content, term),
                string.Empty,
                "Messages");
        }

        // Ordering by a bool descending puts true first, so title hits come before message hits.
        return hits.Values.OrderByDescending(hit => hit.MatchedField == "Title").ToList();
    }

    /// <summary>The text around the first match, ellipsised either side, for scanning.</summary>
    private static string? Snippet(string? text, string term)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Uses the same case-insensitive ordinal comparison as the title checks, so a match found
        // there is also found here.
        var index = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        // Takes up to 40 characters either side of the match. For example, a 120-character text
        // with a 5-character term at index 100 gives start 60 and end 120, so the snippet gets a
        // leading ellipsis and no trailing one.
        var start = Math.Max(0, index - 40);
        var end = Math.Min(text.Length, index + term.Length + 40);
        var prefix = start > 0 ? "…" : string.Empty;
        var suffix = end < text.Length ? "…" : string.Empty;
        // The slice is trimmed before the ellipses are added, so whitespace at the cut edges does
        // not sit next to them.
        return prefix + text[start..end].Trim() + suffix;
    }
}
