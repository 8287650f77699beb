/*
 * Turns a completion's commit note, one JSON object per line, into commit reasons tied to the
 * completing job and commit. Parse checks the commit SHA, splits the note into lines and hands
 * each non-blank line to ParseLine, which reads path, start, end, reason, agent and at through the
 * small value readers. Problems with line numbers, agent or timestamp soften to defaults, but a
 * bad SHA, a non-object line, a bad path or a missing reason rejects the whole note.
 */
using Codon.Contracts.Delivery;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>Validates the commit note a completion carries against the completing commit.</summary>
public static class CommitReasonReport
{
    /// <summary>
    /// Stands in for an agent that is absent, not a string, blank or longer than 40 characters.
    /// </summary>
    public const string UnknownAgent = "unknown";

    /// <summary>The reasons in <paramref name="note"/>, or <see langword="null"/> when the note is invalid.</summary>
    /// <remarks>
    /// An invalid note is dropped in full. An unparseable agent value falls back to
    /// <see cref="UnknownAgent"/>; an unparseable timestamp falls back to the current time.
    /// </remarks>
    public static IReadOnlyList<CommitReason>? Parse(Job job, string commitSha, string? note)
    {
        var sha = commitSha?.Trim();
        if (string.IsNullOrEmpty(sha) || sha.Length > 64)
        {
            return null;
        }

        // A blank note is valid and yields an empty list, which is distinct from the null an
        // invalid note gives.
        List<CommitReason> reasons = [];
        if (string.IsNullOrWhiteSpace(note))
        {
            return reasons;
        }

        // Blank lines are skipped; a trailing carriage return from CRLF text counts as JSON
        // whitespace, so such lines still parse.
        foreach (var line in note.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // One bad line fails the whole note: a valid first line followed by {"path":"b.cs"},
            // which has no reason, returns null rather than just the first reason.
            if (ParseLine(job, sha, line) is not { } reason)
            {
                return null;
            }

            reasons.Add(reason);
        }

        return reasons;
    }

    private static CommitReason? ParseLine(Job job, string sha, string line)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind is not System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("path", out var pathValue)
                || pathValue.ValueKind is not System.Text.Json.JsonValueKind.String
                || pathValue.GetString() is not { } path
                || string.IsNullOrWhiteSpace(path)
                || path.Length > 1024)
            {
                return null;
            }

            // ReasonValue throws JsonException when reason is missing or not a string, and the
            // catch below turns that into null; for a string value GetString cannot return null,
            // hence the null-forgiving operator.
            return CommitReason.Create(
                job.ProjectId,
                sha,
                path,
                LineRangeValue(root, "start"),
                LineRangeValue(root, "end"),
                ReasonValue(root)!,
                AgentValue(root),
                job.Id,
                job.WorkItemId,
                RecordedAtValue(root));
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>The start or end line a note declares, or <see langword="null"/> when absent or not a valid line number.</summary>
    private static int? LineRangeValue(System.Text.Json.JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind is System.Text.Json.JsonValueKind.Null)
        {
            return null;
        }

        // A number that is fractional, beyond Int32 or below 1 yields null as if absent, which
        // Intersects treats as an open end instead of rejecting the note.
        return element.ValueKind is System.Text.Json.JsonValueKind.Number
            && element.TryGetInt32(out var line) && line >= 1 ? line : null;
    }

    private static string? ReasonValue(System.Text.Json.JsonElement root)
    {
        if (!root.TryGetProperty("reason", out var element) || element.ValueKind is not System.Text.Json.JsonValueKind.String)
        {
            throw new System.Text.Json.JsonException();
        }

        return element.GetString();
    }

    private static string AgentValue(System.Text.Json.JsonElement root)
    {
        if (root.TryGetProperty("agent", out var element)
            && element.ValueKind is System.Text.Json.JsonValueKind.String
            && element.GetString() is { } value
            && !string.IsNullOrWhiteSpace(value))
        {
            return value.Length > 40 ? UnknownAgent : value;
        }

        return UnknownAgent;
    }

    private static DateTimeOffset RecordedAtValue(System.Text.Json.JsonElement root) =>
        root.TryGetProperty("at", out var element)
            && element.ValueKind is System.Text.Json.JsonValueKind.String
            && DateTimeOffset.TryParse(element.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var recordedAt)
                ? recordedAt
                : DateTimeOffset.UtcNow;
}
