using System.Runtime.InteropServices;
using Codon.Worker;
using Codon.Worker.Contracts;

namespace Codon.Cli;

/// <summary>
/// Presents a <see cref="RunNotice"/> to the operator the instant the daemon raises
/// it: the line on stderr (so capturing stdout stays clean), the terminal bell, and
/// an OS desktop notice when one can be raised.
///
/// The bell and desktop notice are only for the notices that need someone to act:
/// a job needing approval, QA findings, an assistant question, a failure.
/// </summary>
internal sealed class RunNoticeAlert
{
    /// <summary>
    /// Cap on a desktop-notifier invocation, so a notifier that hangs does not hold
    /// the alert up.
    /// </summary>
    private static readonly TimeSpan DesktopTimeout = TimeSpan.FromSeconds(5);

    private readonly Func<string, IReadOnlyList<string>, CancellationToken, Task> _raiseDesktop;
    private readonly string? _desktopTool;

    public RunNoticeAlert()
        : this(ProbeDesktopTool, (string tool, IReadOnlyList<string> arguments, CancellationToken token) =>
            ProcessRunner.RunAsync(tool, arguments, token, DesktopTimeout))
    {
    }

    /// <summary>For tests: fixes the probe and stubs the notifier so one can be deterministic.</summary>
    internal RunNoticeAlert(
        Func<string?> probeDesktopTool,
        Func<string, IReadOnlyList<string>, CancellationToken, Task> raiseDesktop)
    {
        // The notifier is probed once here; a null result means this instance never raises a
        // desktop notice.
        _desktopTool = probeDesktopTool();
        _raiseDesktop = raiseDesktop;
    }

    public async Task ShowAsync(RunNotice notice, CancellationToken cancellationToken)
    {
        // A blank message adds nothing; otherwise the line reads, for example, "[job-failed] Build
        // — exit 1".
        Console.Error.WriteLine($"[{notice.Kind}] {TerminalText.Sanitize(notice.Title)}{Detail(notice.Message)}");
        if (!string.IsNullOrWhiteSpace(notice.ActionUri))
        {
            Console.Error.WriteLine(TerminalText.Sanitize(notice.ActionUri));
        }

        // Notices that need no action stop after the stderr lines, with no bell and no desktop
        // notice.
        if (!NeedsAction(notice.Kind, notice.Title))
        {
            return;
        }

        // The bell goes to stderr as well, so captured stdout never holds a stray BEL byte.
        Console.Error.Write("\a");
        await RaiseDesktopAsync(notice, cancellationToken);
    }

    /// <summary>True for the notices that need someone to act.</summary>
    internal static bool NeedsAction(string kind, string title) =>
        kind is "run-needs-human" or "job-failed" or "assistant-question" or "job-needs-approval"
        || (kind == "qa-verdict" && title == "QA findings");

    /// <summary>The notifier's arguments; for AppleScript the title and message are quoted into the script.</summary>
    internal static IReadOnlyList<string> DesktopArguments(string tool, RunNotice notice) =>
        tool.EndsWith("osascript", StringComparison.Ordinal)
            ? ["-e", "display notification " + AppleString(notice.Message ?? string.Empty) + " with title " + AppleString(notice.Title)]
            : ["-a", "Codon", notice.Title, notice.Message ?? string.Empty];

    private static string Detail(string? message) => string.IsNullOrWhiteSpace(message) ? string.Empty : " — " + TerminalText.Sanitize(message);

    /// <summary>A double-quoted AppleScript string: backslashes and quotes escaped, line breaks turned into spaces.</summary>
    private static string AppleString(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\"";

    private async Task RaiseDesktopAsync(RunNotice notice, CancellationToken cancellationToken)
    {
        if (_desktopTool is null)
        {
            return;
        }

        try
        {
            // Cancellation still propagates to the caller; only other notifier failures are
            // swallowed below.
            await _raiseDesktop(_desktopTool, DesktopArguments(_desktopTool, notice), cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // No notifier service, or it would not take the request; the stderr line already said it.
        }
    }

    /// <summary>
    /// Probes once for a notifier on the PATH rather than on every notice; the bell
    /// and the stderr line carry the alert where none is found.
    /// </summary>
    private static string? ProbeDesktopTool()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return FindOnPath("notify-send");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return FindOnPath("osascript");
        }

        // Other platforms, Windows included, get only the stderr line and the bell.
        return null;
    }

    private static string? FindOnPath(string tool)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        foreach (var directory in path.Split(Path.PathSeparator))
        {
            // Empty PATH entries are skipped: Path.Combine("", tool) yields the bare name, which
            // File.Exists would resolve against the current directory.
            if (string.IsNullOrEmpty(directory))
            {
                continue;
            }

            var candidate = Path.Combine(directory, tool);
            // The first existing file in PATH order wins, as a shell lookup would.
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
