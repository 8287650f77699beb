using System.Text.Json;
using Codon.Contracts.Assistant;

namespace Codon.Cli;

/// <summary>
/// Asks the developer to answer an assistant's question and carries the answers back.
/// </summary>
internal static class QuestionPrompt
{
    private static CancellableLineReader? _consoleReader;

    /// <summary>
    /// Ask every question in <paramref name="set"/> in turn and return the answers, in the developer's
    /// own words. <c>null</c> means input ended before an answer was given.
    /// </summary>
    internal static async Task<AssistantAnswerSet?> AskAsync(
        AssistantQuestionSet set,
        TextWriter console,
        Func<CancellationToken, Task<string?>> readLine,
        Action<CancellationTokenSource>? armRedisplay,
        CancellationToken cancellationToken)
    {
        var answers = new List<AssistantAnswer>();

        foreach (var question in set.Questions)
        {
            while (true)
            {
                Print(question, console);
                // Each attempt gets its own source, because a cancelled source cannot be reused
                // for the next read.
                using var read = new CancellationTokenSource();
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, read.Token);
                // Hand over this read's source so the read can be cancelled and the question asked again.
                armRedisplay?.Invoke(read);
                string? reply;
                try { reply = await readLine(linked.Token); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // The read was cancelled without the caller being cancelled: ask the question again.
                    continue;
                }
                // Input ended. The whole set is abandoned and earlier answers are dropped.
                if (reply is null)
                {
                    return null;
                }

                var (labels, other, problem) = ParseAnswer(question, reply.Trim());
                if (problem is not null)
                {
                    // The problem goes to standard error, and the loop then prints the question
                    // again.
                    Console.Error.WriteLine(problem);
                    continue;
                }

                answers.Add(new AssistantAnswer(question.Header, labels, other));
                break;
            }
        }

        return new AssistantAnswerSet(set.QuestionId, [.. answers]);
    }

    internal static void Print(AssistantQuestion question, TextWriter console)
    {
        console.WriteLine();
        console.WriteLine(TerminalText.Emphasize("The assistant needs an answer"));
        console.WriteLine(TerminalText.Sanitize(question.Question));

        if (!string.IsNullOrWhiteSpace(question.Message))
        {
            foreach (var line in TerminalText.Render(question.Message).Split('\n'))
            {
                console.WriteLine("  " + line);
            }
        }

        if (question.Options is { Count: > 0 } options)
        {
            console.WriteLine();
            for (var index = 0; index < question.Options.Count; index++)
            {
                var option = question.Options[index];
                // Options are shown from 1, which matches the number - 1 lookup in ParseAnswer.
                console.WriteLine($"  {index + 1}. {TerminalText.Sanitize(option.Label)}{(option.Recommended ? "  (recommended)" : "")}");
                if (!string.IsNullOrWhiteSpace(option.Description))
                {
                    console.WriteLine("      " + TerminalText.Sanitize(option.Description));
                }
            }
        }

        console.Write("Your answer (a number, Enter for the recommended, or your own text): ");
        console.Flush();
    }

    /// <summary>
    /// Turn the reply into the developer's own words. A number picks that option; several numbers pick
    /// several when the question may; anything else is taken to be the developer's own answer.
    /// </summary>
    internal static (string[] Labels, string? Other, string? Problem) ParseAnswer(AssistantQuestion question, string reply)
    {
        var options = question.Options;

        if (string.IsNullOrWhiteSpace(reply))
        {
            // Enter takes the recommended option, or the first one when none is recommended.
            return options is { Count: > 0 }
                ? ([(options.FirstOrDefault(option => option.Recommended) ?? options[0]).Label], null, null)
                : ([], null, "This question needs an answer: type it and press Enter.");
        }

        if (options is not { Count: > 0 })
        {
            return ([], reply, null);
        }

        // A lone in-range number wins even on multi-select questions. Out of range, such as "7"
        // with three options, it becomes the developer's own text unless the question is
        // multi-select.
        if (int.TryParse(reply, System.Globalization.CultureInfo.InvariantCulture, out var number)
            && number >= 1 && number <= options.Count)
        {
            return ([options[number - 1].Label], null, null);
        }

        if (question.MultiSelect)
        {
            // Blank pieces are dropped, so "1, ,3" reads as 1 and 3.
            var parts = reply.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A single non-number, as in "1,x", makes the whole reply own text.
            if (parts.Length > 0 && parts.All(part => int.TryParse(part, System.Globalization.CultureInfo.InvariantCulture, out _)))
            {
                var labels = new List<string>();
                foreach (var part in parts)
                {
                    var selected = int.Parse(part, System.Globalization.CultureInfo.InvariantCulture);
                    // One bad number rejects the whole reply. With three options, "1,4" yields the
                    // range problem, not a partial pick.
                    if (selected < 1 || selected > options.Count)
                    {
                        return ([], null, $"numbers must be between 1 and {options.Count}.");
                    }

                    labels.Add(options[selected - 1].Label);
                }

                // Repeats collapse and the first-seen order is kept: "2,1,2" picks options 2 then
                // 1.
                return ([.. labels.Distinct()], null, null);
            }
        }

        // Anything that is not a listed option is the developer's own answer.
        return ([], reply, null);
    }

    private static CancellableLineReader ConsoleReader
    {
        get
        {
            lock (_consoleReaderGate)
            {
                // Created once under the lock, so every read shares a single reader over
                // Console.ReadLine.
                return _consoleReader ??= new CancellableLineReader(Console.ReadLine);
            }
        }
    }

    internal static Task<string?> ReadLineAsync(CancellationToken cancellationToken) =>
        ConsoleReader.ReadAsync(cancellationToken);

    /// <summary>
    /// Read <paramref name="data"/> as a question set; <c>false</c> when it is empty or not one.
    /// </summary>
    internal static bool TryParseQuestionSet(string? data, out AssistantQuestionSet? set)
    {
        set = null;
        if (string.IsNullOrWhiteSpace(data))
        {
            return false;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<AssistantQuestionSet>(data, Json);
            // The JSON literal null deserializes to null and counts as not a question set.
            if (parsed is null)
            {
                return false;
            }

            set = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Web defaults match camelCase property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly object _consoleReaderGate = new();
}
