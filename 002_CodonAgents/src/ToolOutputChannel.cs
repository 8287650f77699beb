namespace Codon.Agents;

/// <summary>
/// The budget codon's file-read results are held to before they reach the conversation.
///
/// A tool returns a string, and that string joins the conversation and is sent back to the
/// model on every later turn. codon holds what a tool returns to a budget, measured both as
/// text and in its serialized form.
/// </summary>
public static class ToolOutputChannel
{
    /// <summary>
    /// The most serialized characters a tool result may take.
    ///
    /// This budget is measured on the serialized form, not on the text as codon produced it.
    /// Escaping can outgrow the text, so a result that fits as text may not fit serialized.
    /// </summary>
    public const int MaxSerializedChars = 20_480;

    /// <summary>
    /// The most text characters a file read may hand the model.
    ///
    /// Far below the serialized cap by design: a character that needs escaping takes several
    /// serialized characters. Codon returns a window here and names the next one.
    /// </summary>
    public const int MaxTextChars = 12_000;

    /// <summary>Serialized characters a string result's envelope adds.</summary>
    public const int StringEnvelope = 2;

    /// <summary>Text characters held in reserve for the header codon prepends to a window.</summary>
    private const int HeaderReserve = 96;

    /// <summary>Serialized characters held in reserve for a window's header.</summary>
    private const int SerializedHeaderReserve = 300;

    /// <summary>Serialized characters per line separator — the two <c>\n</c> of <c>\n\n</c>.</summary>
    private const int SeparatorSerializedLength = 4;

    /// <summary>
    /// The serialized envelope of a file read: a fixed allowance plus the serialized length
    /// of <paramref name="path"/> and <paramref name="reference"/>.
    /// </summary>
    public static int GitFileEnvelope(string path, string reference) =>
        64 + SerializedLength(path) + SerializedLength(reference);

    /// <summary>
    /// A window of <paramref name="lines"/> that fits the budget.
    ///
    /// Lines are 1-indexed. <paramref name="envelope"/> is what the wrapper and arguments
    /// already take of the serialized budget; see <see cref="GitFileEnvelope"/>.
    /// </summary>
    /// <returns>
    /// The result text, and whether more of the file follows the window.
    /// </returns>
    public static (string Result, bool Trimmed) Window(string path, string toolName,
                                                      string[] lines, int? startLine,
                                                      int? endLine, int envelope = StringEnvelope)
    {
        // Splitting on '\n' leaves one empty final element after a file's last newline, which
        // is not a line. Counting it out keeps the range to lines that exist.
        int total = lines.Length - (lines.Length > 0 && lines[^1].Length == 0 ? 1 : 0);
        // Reached for a zero-length file or one that is a single newline.
        if (total == 0)
        {
            return (path + " is empty.", false);
        }

        // A NUL character appears in no text file. Refuse before counting characters, so the
        // refusal names the file as binary rather than a window as too long.
        if (lines.Any(line => line.Contains('\0')))
        {
            return ($"{path} looks like a binary file; it cannot be shown as text.", false);
        }

        // A startLine below 1 is treated as 1.
        int first = Math.Max(1, startLine ?? 1);
        if (first > total)
        {
            return ($"{path} has {total} lines; line {first} is past the end.", false);
        }

        if (endLine is { } requested && requested < first)
        {
            return ($"endLine {requested} is before startLine {first}.", false);
        }
        // An endLine past the end is clamped to the last line.
        int last = Math.Min(endLine ?? total, total);

        // Widen the window a line at a time until something stops it, counting the text and
        // its serialized length together — a line contributes its text and its joining
        // separator to both, since the tool result is the joined text.
        int textLength = 0;
        int serializedLength = 0;
        int end = first - 1;
        // For example, a 20-character path leaves 12000 - 20 - 96 = 11884 text characters for
        // lines.
        int maxText = MaxTextChars - path.Length - HeaderReserve;

        // What the envelope, the path, the header reserve and the separator leave of the
        // serialized budget.
        int maxSerialized = MaxSerializedChars - envelope - SerializedLength(path)
            - SerializedHeaderReserve - SeparatorSerializedLength;

        for (int n = first; n <= last; n++)
        {
            // Only lines after the first add a joining character. The first line of a window has
            // no separator before it.
            int line = lines[n - 1].Length + (n > first ? 1 : 0);
            int lineSerialized = SerializedLength(lines[n - 1]) + (n > first ? SeparatorSerializedLength / 2 : 0);
            if (textLength + line > maxText || serializedLength + lineSerialized > maxSerialized)
            {
                break;
            }
            textLength += line;
            serializedLength += lineSerialized;
            end = n;
        }

        // The first line on its own overflows a budget. Trimmed is true only when lines follow it.
        if (end < first)
        {
            return (CannotBeShown(path, lines, first), first < total);
        }

        // True only when the caller gave an endLine and the window stopped short of both it and
        // the end of the file.
        bool capped = endLine is { } cap ? end < cap && end < total : false;

        // The reserves only estimate the header, whose length grows with the line numbers and the
        // trimmed notice. This drops lines from the end until the real header fits, but never
        // drops the first line.
        while (end > first && OverBudget(first, end, total, capped, textLength, serializedLength, envelope, path, toolName))
        {
            // Removes the line and its joining character. This is valid because end > first, so
            // this line was joined with a separator.
            textLength -= lines[end - 1].Length + 1;
            serializedLength -= SerializedLength(lines[end - 1]) + SeparatorSerializedLength / 2;
            end--;
        }

        // The single-line window is checked here because the loop above stops before testing it.
        if (OverBudget(first, end, total, capped, textLength, serializedLength, envelope, path, toolName))
        {
            return (CannotBeShown(path, lines, first), first < total);
        }

        string header = Header(first, end, total, capped, path, toolName);
        string body = string.Join('\n', lines[(first - 1)..end]);
        // Trimmed reports whether lines follow the window, even when the caller's endLine was
        // reached.
        return (header + "\n\n" + body, end < total);
    }

    private static string CannotBeShown(string path, string[] lines, int line) =>
        $"{path} line {line} is {lines[line - 1].Length} characters and cannot be shown within the output limit.";

    private static bool OverBudget(int start, int end, int total, bool trimmed, int textLength,
                                  int serializedLength, int envelope, string path, string toolName)
    {
        string header = Header(start, end, total, trimmed, path, toolName);
        // The 2 is the "\n\n" between the header and the body.
        return header.Length + 2 + textLength > MaxTextChars
            || envelope + SerializedLength(header) + SeparatorSerializedLength + serializedLength > MaxSerializedChars;
    }

    /// <summary>
    /// The serialized length of <paramref name="text"/> — its own length plus the
    /// <c>\uXXXX</c> escape of each character that is escaped.
    /// </summary>
    public static int SerializedLength(string text)
    {
        int extra = 0;
        foreach (char c in text)
        {
            // Quote, backslash, the HTML-sensitive characters, the ASCII controls and every
            // character above '~' are escaped.
            if (c < 0x20 || c is '"' or '\\' or '&' or '\'' or '<' or '>' or > '~')
            {
                extra += 5;
            }
        }
        return text.Length + extra;
    }

    private static string Header(int start, int end, int total, bool trimmed, string path, string toolName)
    {
        string range = Lines(start, end, total);
        // Reaching the end of the file takes precedence over the trimmed notice.
        return path + ": " + range + " — " + (
            end == total
                ? "end of file"
                : trimmed
                    ? $"trimmed to fit the output limit; call {toolName} with startLine={end + 1} for more"
                    : $"call {toolName} with startLine={end + 1} for more");
    }

    private static string Lines(int start, int end, int total) =>
        $"lines {start}-{end} of {total}";
}
