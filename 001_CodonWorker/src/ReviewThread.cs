using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Codon.Worker;

/// <summary>
/// Renders the persisted review thread — the JSON <see cref="Codon.Worker.Contracts.NoteEntry"/>
/// array in <c>AssignJob.ReviewContext</c> — as grouped prose for the reviewer's prompt, showing
/// each entry's round, author, kind and text.
/// </summary>
public static class ReviewThread
{
    /// <summary>
    /// Formats the thread one line per entry, oldest first as delivered, as
    /// <c>[round N] {Author} flagged {file}:{startLine}-{endLine} — {text}</c> for flags and
    /// <c>[round N] {Author} {kind}: {text}</c> for reasons and summaries (kind lower-cased).
    /// </summary>
    /// <param name="json">The JSON thread from the job; empty when absent.</param>
    public static string Format(string json)
    {
        // A null, empty or whitespace-only thread counts as no thread. The empty result is what
        // PriorThread reads as a first review.
        if (string.IsNullOrWhiteSpace(json)) return string.Empty;
        try
        {
            using var document = JsonDocument.Parse(json);
            // A JSON object or scalar root gets the same empty result as an absent thread, rather
            // than an exception.
            if (document.RootElement.ValueKind != JsonValueKind.Array) return string.Empty;

            var text = new StringBuilder();
            foreach (var entry in document.RootElement.EnumerateArray())
            {
                // When CodonNotes returns null for a missing field, the defaults apply: round 0,
                // author "Reviewer" and kind "Summary". A bare entry therefore still renders as a
                // summary line.
                var round = CodonNotes.GetIntProperty(entry, "round") ?? 0;
                var author = CodonNotes.Str(entry, "author") ?? "Reviewer";
                var kind = CodonNotes.Str(entry, "kind") ?? "Summary";
                var body = CodonNotes.Str(entry, "text") ?? string.Empty;
                // This comparison is case-sensitive, so a kind of "flag" takes the other branch
                // and renders as "flag: text" without a file segment.
                if (kind == "Flag")
                {
                    var file = CodonNotes.Str(entry, "file") ?? "(file)";
                    var start = CodonNotes.GetIntProperty(entry, "startLine");
                    var end = CodonNotes.GetIntProperty(entry, "endLine");
                    // The range appears only when both lines are present. A file-wide flag stored
                    // as 0 and 0 still renders as "file:0-0".
                    var segment = start is null || end is null ? file : $"{file}:{start}-{end}";
                    // InvariantCulture keeps the round and line numbers formatted the same way
                    // whatever the worker's locale.
                    text.AppendLine(CultureInfo.InvariantCulture, $"[round {round}] {author} flagged {segment} — {body}");
                }
                else
                {
                    text.AppendLine(CultureInfo.InvariantCulture, $"[round {round}] {author} {kind.ToLowerInvariant()}: {body}");
                }
            }
            return text.ToString();
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like an absent thread, and any lines already built are
            // discarded rather than returned partially.
            return string.Empty;
        }
    }
}
