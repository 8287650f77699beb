using System.Text.Json;
using Codon.Application.Abstractions;
using Codon.Domain.Assistant;

namespace Codon.Application.Assistant;

/// <summary>
/// The single rule for "is this run waiting on the user?", so every surface that has to apply it
/// agrees on what counts as unanswered.
/// </summary>
/// <remarks>
/// Answers are correlated by the question's own id rather than by position because the SDK does not
/// guarantee one <c>AnswerReceived</c> per question: an answered prompt that never completes its
/// batch leaves the NEXT prompt's answer later in the timeline than its own question, and a
/// positional pairing then mismatches every question after it. The id also means an answer left for
/// a question that did not survive can never be mistaken for the head one.
/// </remarks>
public static class PendingQuestions
{
    /// <summary>Whether the run's timeline (<paramref name="events" />) holds an unanswered question.</summary>
    public static bool HasUnanswered(this IReadOnlyCollection<RunEvent> events, AgentRunId runId)
    {
        // Ordinal comparison, so question ids must match exactly, case included.
        var answered = new HashSet<string>(StringComparer.Ordinal);

        // Only this run's events count, so the collection may also hold other runs' events.
        // Repeated answers for one id count once.
        foreach (var @event in events.Where(@event => @event.RunId == runId && @event.Kind == RunEventKind.QuestionAnswered))
        {
            answered.Add(QuestionId(@event.Data));
        }

        // A question is unanswered when no answer event of this run carries its id. An answer
        // whose id matches no question changes nothing.
        return events.Any(@event =>
            @event.RunId == runId
            && @event.Kind == RunEventKind.QuestionAsked
            && !answered.Contains(QuestionId(@event.Data)));
    }

    /// <summary>Whether the run is still waiting on the user, reading its timeline from <paramref name="log" />.</summary>
    public static async Task<bool> HasUnansweredAsync(this IRunEventLog log, AgentRunId runId, CancellationToken cancellationToken = default)
    {
        return (await log.ListDetailByRunsAsync(new[] { runId }, cancellationToken)).HasUnanswered(runId);
    }

    /// <summary>
    /// The <c>QuestionId</c> an event's JSON carries, or empty when there is none. Malformed or
    /// missing data reads as "no id", which no real question id equals.
    /// </summary>
    private static string QuestionId(string? data)
    {
        // Null, empty or whitespace data yields no id without attempting a parse.
        if (string.IsNullOrWhiteSpace(data))
        {
            return string.Empty;
        }

        try
        {
            // The document is disposed on return because it holds pooled buffers.
            using var document = JsonDocument.Parse(data);
            // The property name match is case-sensitive. A QuestionId that is present but not a
            // string, such as a number or null, also reads as no id.
            return document.RootElement.TryGetProperty("QuestionId", out var questionId) && questionId.ValueKind == JsonValueKind.String
                ? questionId.GetString() ?? string.Empty
                : string.Empty;
        }
        catch (JsonException)
        {
            // Only JSON parse failures are absorbed; they read as no id rather than failing the
            // whole check.
            return string.Empty;
        }
    }
}
