/*
 * Unit checks of CLI rules that need no server. They cover HttpRetry's delay and retry decision
 * for 429 responses, FileSecurity's owner-only permissions on Unix, and QuestionPrompt's parsing
 * of typed answers and of question-set JSON. Each theory row is one traced case.
 */
using System.Net;
using System.Net.Http.Headers;
using Codon.Cli;
using Codon.Contracts.Assistant;

namespace Codon.Tests.Cli;

public sealed class CliRuleTests
{
    /// <summary>
    /// A Retry-After delta is used up to a 60-second cap, so 5 stays 5 and 120 becomes 60. A date
    /// in the past gives zero. With no header, the delay steps up from 10 seconds at attempt 0 to
    /// 30 seconds at attempt 2.
    /// </summary>
    [Theory]
    [InlineData("delta", 5, 0, 5)]
    [InlineData("delta", 120, 0, 60)]
    [InlineData("date", -30, 0, 0)]
    [InlineData(null, 0, 0, 10)]
    [InlineData(null, 0, 2, 30)]
    public void Retry_after_is_honoured_and_capped_else_stepped(string? header, int seconds, int attempt, int expected)
    {
        using var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
        response.Headers.RetryAfter = header switch
        {
            "delta" => new RetryConditionHeaderValue(TimeSpan.FromSeconds(seconds)),
            "date" => new RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddSeconds(seconds)),
            _ => null,
        };
        Assert.Equal(TimeSpan.FromSeconds(expected), HttpRetry.DelayFor(response, attempt));
    }

    /// <summary>
    /// A 429 is retried at attempt 2 but not at attempt 3, and a 503 is not retried even on the
    /// first attempt.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, 2, true)]
    [InlineData(HttpStatusCode.TooManyRequests, 3, false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, 0, false)]
    public void Only_a_429_is_retried_and_three_times_at_most(HttpStatusCode status, int attempt, bool retry)
    {
        using var response = new HttpResponseMessage(status);
        Assert.Equal(retry, HttpRetry.ShouldRetry(response, attempt));
    }

    [Fact]
    public void Secure_files_are_owner_only_and_an_existing_directory_is_narrowed()
    {
        // Unix file modes do not apply on Windows, so the test returns without checking anything
        // there.
        if (OperatingSystem.IsWindows()) return;
        var root = Directory.CreateTempSubdirectory("codon-fs-").FullName;
        try
        {
            var directory = Path.Combine(root, ".codon");
            // The directory starts out with 755 permissions, to show that CreateSecureDirectory
            // narrows an existing directory rather than only setting modes on new ones.
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            FileSecurity.CreateSecureDirectory(directory);
            var file = Path.Combine(directory, "config.json");
            File.WriteAllText(file, "old");
            // The file is world-readable before the rewrite; after WriteSecureFile it must be 600.
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.OtherRead);
            FileSecurity.WriteSecureFile(file, "new");

            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(directory));
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
            // No other file is left behind in the directory by the write.
            Assert.Equal(["config.json"], Directory.GetFiles(directory).Select(Path.GetFileName));
            Assert.Equal("new", File.ReadAllText(file));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// Green is the one option whose flag is true, and it is what an empty reply picks below.
    /// </summary>
    private static readonly AssistantQuestionOption[] Options =
        [new("Red", "", false), new("Green", "", true), new("Blue", "", false)];

    /// <summary>
    /// An empty reply with options picks Green, while without options it needs an answer. Numbers
    /// pick options 1-based. In single-select, 7 and "1,3" fall back to the reply as the user's own
    /// text. In multi-select, blanks are skipped and repeats dropped, so "2, ,1,2" gives Green|Red.
    /// There, 4 is out of range and reported as a problem, and "1,x" becomes the user's own text.
    /// </summary>
    [Theory]
    [InlineData(false, true, "", "Green", null, null)]
    [InlineData(false, false, "", "", null, "needs an answer")]
    [InlineData(false, false, "anything", "", "anything", null)]
    [InlineData(false, true, "3", "Blue", null, null)]
    [InlineData(false, true, "7", "", "7", null)]
    [InlineData(false, true, "1,3", "", "1,3", null)]
    [InlineData(true, true, "3", "Blue", null, null)]
    [InlineData(true, true, "2, ,1,2", "Green|Red", null, null)]
    [InlineData(true, true, "1,4", "", null, "between 1 and 3")]
    [InlineData(true, true, "1,x", "", "1,x", null)]
    public void Answers_pick_options_by_number_or_are_own_text(
        bool multiSelect, bool withOptions, string reply, string labels, string? other, string? problem)
    {
        var question = new AssistantQuestion("H", "Q?", "", withOptions ? Options : [], multiSelect, true);
        var parsed = QuestionPrompt.ParseAnswer(question, reply);
        Assert.Equal(labels, string.Join('|', parsed.Labels));
        Assert.Equal(other, parsed.Other);
        if (problem is null) Assert.Null(parsed.Problem);
        else Assert.Contains(problem, parsed.Problem);
    }

    /// <summary>
    /// Only a JSON object with the question-set shape parses; the literal null, broken JSON and an
    /// empty string do not.
    /// </summary>
    [Theory]
    [InlineData("""{"questionId":"q1","questions":[]}""", true)]
    [InlineData("null", false)]
    [InlineData("{broken", false)]
    [InlineData("", false)]
    public void Only_a_question_set_parses_as_one(string data, bool parses)
        => Assert.Equal(parses, QuestionPrompt.TryParseQuestionSet(data, out _));
}
