using Codon.Agents;

namespace Codon.Tests.Agents;

public sealed class ToolOutputChannelTests
{
    [Theory]
    [InlineData("", null, null, "f.txt is empty.", false)]
    [InlineData("a\0b", null, null, "f.txt looks like a binary file; it cannot be shown as text.", false)]
    [InlineData("a\nb", 3, null, "f.txt has 2 lines; line 3 is past the end.", false)]
    [InlineData("a\nb\nc", 3, 2, "endLine 2 is before startLine 3.", false)]
    // The empty element after a final newline is not a line.
    [InlineData("a\nb\nc\n", null, null, "f.txt: lines 1-3 of 3 — end of file\n\na\nb\nc", false)]
    [InlineData("a\nb\nc", 0, 2, "f.txt: lines 1-2 of 3 — call read with startLine=3 for more\n\na\nb", true)]
    public void Window_of_a_short_file(string text, int? start, int? end, string expected, bool trimmed)
    {
        // text.Split('\n') gives a final empty element after a trailing newline, and [""] for
        // empty text. Window must read both cases correctly.
        Assert.Equal((expected, trimmed), ToolOutputChannel.Window("f.txt", "read", text.Split('\n'), start, end));
    }

    [Theory]
    // 12000 - 5 (path) - 96 (header reserve) leaves 11899 text characters: 119 lines of 99 plus separators.
    [InlineData('x', 200, null, "f.txt: lines 1-119 of 200 — call read with startLine=120 for more")]
    [InlineData('x', 200, 200, "f.txt: lines 1-119 of 200 — trimmed to fit the output limit; call read with startLine=120 for more")]
    [InlineData('x', 119, null, "f.txt: lines 1-119 of 119 — end of file")]
    // '<' serializes to six characters, so the serialized budget stops the window first.
    [InlineData('<', 200, null, "f.txt: lines 1-33 of 200 — call read with startLine=34 for more")]
    public void Window_of_long_output_stops_at_the_budget(char fill, int count, int? end, string header)
    {
        // Every line is 99 characters, so the window size depends only on how many lines fit the
        // budget.
        var lines = Enumerable.Repeat(new string(fill, 99), count).ToArray();

        var (result, trimmed) = ToolOutputChannel.Window("f.txt", "read", lines, null, end);

        // The header runs up to the first blank line that separates it from the text.
        Assert.Equal(header, result[..result.IndexOf("\n\n")]);
        // Trimmed is true exactly when lines are left out. That includes an explicit end of 200
        // that cannot be met.
        Assert.Equal(count > 119, trimmed);
    }

    [Fact]
    public void Many_short_escaped_lines_stay_within_the_serialized_cap()
    {
        // Each "<" line is short as text but grows under JSON escaping, so the check measures the
        // serialized result and not the raw text.
        var (result, trimmed) = ToolOutputChannel.Window("f.txt", "read", Enumerable.Repeat("<", 5000).ToArray(), null, null);

        Assert.True(trimmed);
        Assert.InRange(System.Text.Json.JsonSerializer.Serialize(result).Length, 0, ToolOutputChannel.MaxSerializedChars);
    }

    [Fact]
    public void A_first_line_over_the_budget_cannot_be_shown()
    {
        // A first line over the budget gives an explanatory message instead of a cut line, and
        // still counts as trimmed.
        var result = ToolOutputChannel.Window("f.txt", "read", [new string('x', 20_000), "b"], null, null);

        Assert.Equal(("f.txt line 1 is 20000 characters and cannot be shown within the output limit.", true), result);
    }
}
