using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Codon.Cli;

/// <summary>
/// Renders daemon-supplied prose for a terminal without letting it prompt,
/// relabel, or erase output. Styling is only bold or dim, never color.
/// </summary>
internal static class TerminalText
{
    private const string BoldOn = "\u001b[1m";
    private const string DimOn = "\u001b[2m";
    /// <summary>
    /// SGR 22 resets both bold and dim to normal intensity, so one off-code serves both styles
    /// without clearing other attributes.
    /// </summary>
    private const string StyleOff = "\u001b[22m";

    /// <summary>
    /// Whether terminal styling may be emitted. When off, text keeps raw markdown
    /// and no escape bytes.
    /// </summary>
    public static bool Styling { get; set; }

    /// <summary>Bold when styling is on, otherwise the text unchanged.</summary>
    public static string Emphasize(string text) => Styling ? BoldOn + text + StyleOff : text;

    /// <summary>Dimmed when styling is on, otherwise the text unchanged.</summary>
    public static string Dim(string text) => Styling ? DimOn + text + StyleOff : text;

    /// <summary>
    /// Removes characters a terminal would interpret — escape, bell, carriage return
    /// and other control or format characters — keeping the tab and line feed an
    /// answer legitimately carries.
    /// </summary>
    public static string Sanitize(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (IsPrintable(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    private static bool IsPrintable(char character)
    {
        // Carriage return is a control character and is dropped, so CRLF input leaves just LF.
        if (character is '\t' or '\n')
        {
            return true;
        }

        var category = char.GetUnicodeCategory(character);
        // Surrogate halves are kept, so characters outside the BMP survive; Format drops
        // zero-width and bidi-override characters.
        return category is not (UnicodeCategory.Control
            or UnicodeCategory.Format
            or UnicodeCategory.PrivateUse
            or UnicodeCategory.OtherNotAssigned);
    }

    /// <summary>Re-renders markdown onto a terminal, keeping text the daemon sent readable.</summary>
    public static string Render(string markdown)
    {
        // Sanitizing before the split removes CR, so "a\r\nb" becomes the two lines "a" and "b".
        markdown = Sanitize(markdown);
        var inFence = false;
        var lines = markdown.Split('\n');
        var rendered = new string[lines.Length];
        for (var index = 0; index < lines.Length; index++)
        {
            // A fence line, with or without a language tag, toggles the state and is kept
            // unindented; an unclosed fence leaves every following line indented.
            if (lines[index].TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                inFence = !inFence;
                rendered[index] = lines[index];
                continue;
            }

            rendered[index] = RenderLine(lines[index], inFence);
        }

        return string.Join('\n', rendered);
    }

    /// <summary>Renders one line — a `#` heading reads as a bold title, a link carries its target.</summary>
    public static string RenderLine(string line, bool inFence)
    {
        // Sanitized again because RenderLine is public and may be called without Render.
        line = Sanitize(line);
        if (inFence)
        {
            // Indented rather than styled, so the body still reads as code.
            return "    " + line;
        }

        var heading = MatchHeading(line);
        if (heading is null)
        {
            // A markdown link reads as its text followed by its target.
            return Link.Replace(line, "$1 ($2)");
        }

        return Emphasize(heading);
    }

    /// <summary>A heading's words up to six <c>#</c>s; deeper hashes are not heading markers.</summary>
    public static string? MatchHeading(string line)
    {
        var index = 0;
        // At most six hashes are counted, so "####### x" stops with a '#' at index 6 and is not a
        // heading.
        while (index < line.Length && index < 6 && line[index] == '#')
        {
            index++;
        }

        // A space must follow the hashes: "#tag" and a lone "#" are not headings, and "## Build  "
        // yields "Build".
        if (index == 0 || index >= line.Length || line[index] != ' ')
        {
            return null;
        }

        return line[(index + 1)..].TrimEnd();
    }

    /// <summary>
    /// Link text may not contain ']' and the target may not contain ')'.
    /// </summary>
    private static readonly Regex Link = new(@"\[([^\]]+)]\(([^)]+)\)", RegexOptions.Compiled);

    /// <summary>
    /// Renders a stream incrementally: a partial line is held until its newline, or the
    /// terminal would drop a heading marker or cut a bracketed link in half.
    /// </summary>
    internal sealed class Writer
    {
        private readonly TextWriter _writer;
        private readonly string _prefix;
        private readonly bool _dim;
        private readonly StringBuilder _line = new();
        private bool _inFence;

        public Writer(TextWriter writer, string prefix = "", bool dim = false)
        {
            _writer = writer;
            _prefix = prefix;
            _dim = dim;
        }

        /// <summary>
        /// Feeds a delta. Unprintable characters are dropped before they are buffered.
        /// </summary>
        public void Feed(string delta)
        {
            foreach (var character in delta)
            {
                // The newline is tested before IsPrintable, which would accept it, so it ends the
                // line instead of being buffered.
                if (character == '\n')
                {
                    PrintLine();
                }
                else if (IsPrintable(character))
                {
                    _line.Append(character);
                }
            }
        }

        public void Finish()
        {
            // An empty buffer prints nothing, so a stream ending in a newline gets no extra blank
            // line.
            if (_line.Length > 0)
            {
                PrintLine();
            }
        }

        private void PrintLine()
        {
            var raw = _line.ToString();
            _line.Clear();
            var isFence = raw.TrimStart().StartsWith("```", StringComparison.Ordinal);
            if (isFence)
            {
                _inFence = !_inFence;
            }

            // Fence lines are written raw, as in Render, but still take the prefix and dimming.
            var line = isFence ? raw : RenderLine(raw, _inFence);

            _writer.WriteLine(_prefix + (_dim ? Dim(line) : line));
            // Flushed per line so streamed output shows as each line completes.
            _writer.Flush();
        }
    }
}
