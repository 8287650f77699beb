using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Codon.Agents;
using GitHub.Copilot;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>
/// The file and search tools of the Codon Worker, each <em>defined with its specific parameters and
/// the output that is returned to the agent</em>: <c>read</c>, <c>write</c>, <c>create</c>, <c>edit</c>,
/// <c>annotate</c>, <c>list</c>, <c>grep</c>. They run on the <see cref="IExecutionBackend"/> abstraction so the
/// same tools work with containerized or native execution.
///
/// <para><b>Path resolution.</b> A bare path (<c>path/to/file.ext</c>, no leading slash) is resolved <em>relative
/// to the workspace root</em>. An <em>absolute</em> path is resolved in the <em>execution environment</em>: inside the
/// container an absolute path stays in the container; natively an absolute path outside the workspace requires the
/// user's confirmation (see <see cref="IHostAccessPolicy"/> and <see cref="HostPaths"/>).</para>
///
/// <para><b>Reads</b> (<c>read</c>/<c>list</c>/<c>grep</c>) act on host paths for in-workspace files and otherwise
/// go through the backend, so containerized file trees are visible. A missing file is reported as such, so the agent
/// sees "there is no file at …" rather than a healthy-looking empty result; a host file that cannot be read reports
/// that too. <c>grep</c> distinguishes "no matches" (exit 1) from "search failed" (any other non-zero exit), which
/// would otherwise look like an empty, healthy result. <b>Mutations</b> are <em>verified</em> (read back and
/// compared) before they are reported complete, and recorded on success through the host's change-reason capture
/// (see <see cref="ChangeReasons"/>).</para>
/// </summary>
public sealed partial class FileTools
{
    private IExecutionBackend _backend;
    private string _workspace;
    private WorkerOptions _options;
    private JobReporter _reporter;
    private ChangeReasons _reasons;

    /// <summary>The largest file, in bytes, that is read as text.</summary>
    private const long MaxFileBytes = 5242880L;

    /// <summary>The most directory entries a listing returns.</summary>
    private const int MaxListEntries = 1000;

    /// <summary>The most match lines a search returns.</summary>
    private const int MaxGrepLines = 200;

    /// <summary>
    /// Creates the file tools over an execution backend and the host workspace. The backend supplies the
    /// environment-side root (<see cref="IExecutionBackend.WorkDir"/>) and the execution.
    /// </summary>
    /// <param name="backend">The execution backend for the strategy in force.</param>
    /// <param name="workspace">The host checkout every relative path is confined to.</param>
    /// <param name="options">The Worker options, for run timeouts.</param>
    /// <param name="reporter">Reporting steps to the host.</param>
    /// <param name="reasons">
    /// Destinations for change reasons; mutations are recorded here for the host's change-log
    /// reconciliation. Optional; omit it to record nothing.
    /// </param>
    public FileTools(IExecutionBackend backend, string workspace, WorkerOptions options, JobReporter reporter, ChangeReasons? reasons = null)
    {
        _backend = backend;
        _workspace = workspace;
        _options = options;
        _reporter = reporter;
        // reasons may be null. Then mutations record nothing, and annotate is neither offered nor
        // able to record.
        _reasons = reasons;
    }

    /// <summary>The environment-side workspace root.</summary>
    private string Root => _backend.WorkDir;

    /// <summary>Everything an absolute path resolves against, phrased for a tool description.</summary>
    private string PathAccessNote =>
        _backend.IsContainer ? "an absolute path is resolved inside the container" : "an absolute path outside the workspace requires the user's confirmation";

    /// <summary>
    /// Reads a text file in a window of lines — the <c>read</c> provider tool. The output is capped in characters,
    /// never silently truncated, and every result names a <c>startLine</c> to continue from.
    /// </summary>
    /// <param name="path">
    /// The file to read: a bare path resolves relative to the workspace; an absolute path resolves in the
    /// execution environment.
    /// </param>
    /// <param name="startLine">The first line to return (1-based); defaults to 1.</param>
    /// <param name="endLine">The last line to return (1-based); defaults to a window from the start.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public async Task<string> ReadFileAsync(
        [Description("The file to read. A bare path is relative to the workspace; an absolute path is resolved in the execution environment.")] string path,
        [Description("The first line to return (1-based). Defaults to 1.")] int? startLine = null,
        [Description("The last line to return (1-based). Defaults to a window of lines from the start.")] int? endLine = null,
        CancellationToken cancellationToken = default)
    {
        (string containerPath, string? hostPath) = Resolve(path);
        string? denied = await DenialAsync(containerPath, hostPath, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        (bool Exists, byte[]? Bytes, string? Missing) read;
        try
        {
            read = await ReadBytesAsync(containerPath, hostPath, cancellationToken);
        }
        catch (Exception exception) when (IsIoException(exception))
        {
            return IoFailure("reading", containerPath, exception);
        }

        // A missing file must be reported before Missing or Bytes is looked at, since both are
        // null then.
        if (!read.Exists)
        {
            return $"There is no file at {containerPath}.";
        }

        // Exists with no Missing means Bytes was set, which the null-forgiving operator below
        // relies on. Splitting on '\n' leaves a '\r' at the end of each line of a CRLF file.
        if (read.Missing is not null)
        {
            return $"{containerPath}: {read.Missing}";
        }

        (string body, _) = ToolOutputChannel.Window(
            containerPath,
            "read",
            Encoding.UTF8.GetString(read.Bytes!).Split('\n'),
            startLine,
            endLine);
        return body;
    }

    /// <summary>Writes (creates or overwrites) a text file with the <c>write</c> provider tool.</summary>
    /// <param name="path">
    /// The file: a bare path resolves relative to the workspace; an absolute path resolves in the execution
    /// environment.
    /// </param>
    /// <param name="content">The full new contents of the file.</param>
    /// <param name="reason">The shortest reason that still captures why this change was made.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task<string> WriteFileAsync(
        [Description("The file to write. A bare path is relative to the workspace; an absolute path is resolved in the execution environment.")] string path,
        [Description("The full new contents of the file.")] string content,
        [Description("Why this change was made: the shortest description that still captures the reason.")] string reason,
        CancellationToken cancellationToken) =>
        WriteMutationAsync(path, content, reason, createOnly: false, cancellationToken);

    /// <summary>
    /// Creates a new text file with the <c>create</c> provider tool; an existing file is refused.
    /// </summary>
    /// <param name="path">
    /// The file: a bare path resolves relative to the workspace; an absolute path resolves in the execution
    /// environment.
    /// </param>
    /// <param name="content">The contents of the new file.</param>
    /// <param name="reason">The shortest reason that still captures why this change was made.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task<string> CreateFileAsync(
        [Description("The file to create. A bare path is relative to the workspace; an absolute path is resolved in the execution environment.")] string path,
        [Description("The contents of the new file.")] string content,
        [Description("Why this change was made: the shortest description that still captures the reason.")] string reason,
        CancellationToken cancellationToken) =>
        WriteMutationAsync(path, content, reason, createOnly: true, cancellationToken);

    /// <summary>Edits a file by replacing one exact occurrence of text with the <c>edit</c> provider tool.</summary>
    /// <param name="path">The file: bare resolves relative to the workspace; absolute resolves in the execution environment.</param>
    /// <param name="oldString">The exact text to replace; it must appear exactly once.</param>
    /// <param name="newString">The replacement text.</param>
    /// <param name="reason">The shortest reason that still captures why this change was made.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public async Task<string> EditFileAsync(
        [Description("The file to edit. A bare path is relative to the workspace; an absolute path is resolved in the execution environment.")] string path,
        [Description("The exact text to replace. It must appear exactly once in the file.")] string oldString,
        [Description("The text to replace it with.")] string newString,
        [Description("Why this change was made: the shortest description that still captures the reason.")] string reason,
        CancellationToken cancellationToken)
    {
        // This check runs before anything else. An empty oldString would make Count loop forever,
        // and it could not name one place anyway.
        if (string.IsNullOrEmpty(oldString))
        {
            return "Provide the exact text to replace in oldString.";
        }

        (string containerPath, string? hostPath) = Resolve(path);
        string? denied = await DenialAsync(containerPath, hostPath, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        try
        {
            // The read, the uniqueness check, the splice and the write all run under the file's
            // lock, so the text checked for oldString is the text the write replaces.
            return await MutatedAsync(containerPath, async () =>
            {
                (bool exists, byte[]? bytes, string? missing) = await ReadBytesAsync(containerPath, hostPath, cancellationToken);
                if (!exists)
                {
                    return $"There is no file at {containerPath}.";
                }

                if (missing is not null)
                {
                    return $"{containerPath}: {missing}";
                }

                string text = Encoding.UTF8.GetString(bytes!);

                int occurrences = Count(text, oldString);
                if (occurrences == 0)
                {
                    return $"oldString was not found in {containerPath}. Read the file and copy the exact text, including whitespace.";
                }

                if (occurrences > 1)
                {
                    return $"oldString appears {occurrences} times in {containerPath}. Add surrounding lines so it identifies exactly one place.";
                }

                int position = text.IndexOf(oldString, StringComparison.Ordinal);
                // This splices around the single match: "abcXdef" with oldString "X" and newString
                // "YY" becomes "abcYYdef". position is never negative here, because exactly one
                // occurrence was counted above.
                string updated = string.Concat(text.AsSpan(0, position), newString, text.AsSpan(position + oldString.Length));
                return await WriteAndVerifyAsync(containerPath, hostPath, updated, reason, cancellationToken) ?? $"Edited {containerPath}.";
            }, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes a readable result, while cancellation
            // still propagates to the caller.
            return IoFailure("editing", containerPath, exception);
        }
    }

    /// <summary>Records a structured reason tied to a file or a range of lines.</summary>
    /// <param name="path">The file the reason is about.</param>
    /// <param name="reason">The shortest reason that still captures why this code is as it is.</param>
    /// <param name="startLine">
    /// The first line the reason applies to (1-based); omit it (with <paramref name="endLine"/>) for the whole
    /// file.
    /// </param>
    /// <param name="endLine">The last line the reason applies to (1-based); omit it for the whole file.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public async Task<string> AnnotateAsync(
        [Description("The file to annotate. A bare path is relative to the workspace; an absolute path is resolved in the execution environment.")] string path,
        [Description("The reason to record for the file or line range.")] string reason,
        [Description("The first line the reason applies to (1-based); omit for the whole file.")] int? startLine = null,
        [Description("The last line the reason applies to (1-based); omit for the whole file.")] int? endLine = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return "Provide the reason to record in reason.";
        }

        // A null line number does not match "is < 1", so omitted bounds pass here and only the
        // given ones are checked.
        if (startLine is < 1 || endLine is < 1)
        {
            return "Line numbers must be positive.";
        }

        if (startLine is not null && endLine is not null && endLine < startLine)
        {
            return "endLine must be greater than or equal to startLine.";
        }

        (string containerPath, string? hostPath) = Resolve(path);
        string? denied = await DenialAsync(containerPath, hostPath, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        if (!await FileExistsAsync(containerPath, hostPath, cancellationToken))
        {
            return $"There is no file at {containerPath} to annotate.";
        }

        // Reasons are keyed by the repo-relative path (the collector's convention).
        if (_reasons is null)
        {
            // The file check comes first, so a missing file is reported even when capture is
            // unavailable.
            return "Reason capture is not available in this phase.";
        }

        _reasons.Annotate(RelativeToRepo(containerPath, hostPath), reason, startLine, endLine);
        // When only startLine is given, the reported range is that single line.
        return startLine is null
            ? $"Recorded a reason for {containerPath}."
            : $"Recorded a reason for lines {startLine}-{endLine ?? startLine} of {containerPath}.";
    }

    /// <summary>Lists the entries of a directory in the execution environment with the <c>list</c> provider tool.</summary>
    /// <param name="path">The directory: bare resolves relative to the workspace; absolute resolves in the execution environment.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public async Task<string> ListFilesAsync(
        [Description("The directory to list. A bare path is relative to the workspace; defaults to the workspace. Directories end with a slash.")] string? path = null,
        CancellationToken cancellationToken = default)
    {
        (string containerPath, string? hostPath) = Resolve(path ?? Root);
        string? denied = await DenialAsync(containerPath, hostPath, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        // An in-workspace host directory is listed on the host; anything else goes through ls in
        // the environment.
        if (hostPath is not null)
        {
            if (!Directory.Exists(hostPath))
            {
                return $"There is no directory at {containerPath}.";
            }

            try
            {
                // Sorting happens before Take, so a directory over the limit always yields the
                // same first 1000 names in ordinal order. Directories get a trailing slash,
                // matching what ls -p prints on the backend route.
                List<string> entries = Directory.EnumerateFileSystemEntries(hostPath)
                    .Select(entry => Directory.Exists(entry) ? Path.GetFileName(entry) + "/" : Path.GetFileName(entry))
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .Take(MaxListEntries)
                    .ToList();
                return entries.Count == 0 ? $"{containerPath} is empty." : $"{containerPath}:\n{string.Join('\n', entries)}";
            }
            catch (Exception exception) when (IsIoException(exception))
            {
                return IoFailure("listing", containerPath, exception);
            }
        }

        // The -- ends the options, so a path starting with a dash is not read as one.
        ProcessResult result;
        try
        {
            // -p appends the trailing slash to each directory name;
            // -A includes dotfiles — they are real entries, and the tool reports what exists.
            result = await _backend.ExecAsync("ls", ["-1Ap", "--", containerPath], cancellationToken, _options.CommandTimeout);
        }
        catch (Exception exception) when (IsIoException(exception))
        {
            return IoFailure("listing", containerPath, exception);
        }

        if (!result.Ok)
        {
            // A failed ls with no message is taken to mean the directory is missing; otherwise its
            // message is shown, capped.
            return string.IsNullOrWhiteSpace(result.Text) ? $"There is no directory at {containerPath}." : $"{containerPath}:\n{OutputCap.Cap(result.Text)}";
        }

        return string.IsNullOrWhiteSpace(result.Output) ? $"{containerPath} is empty." : $"{containerPath}:\n{Cap(result.Output, MaxListEntries)}";
    }

    /// <summary>Searches file contents for a regular expression with the <c>grep</c> provider tool.</summary>
    /// <param name="pattern">An extended POSIX regular expression to search for (alternation uses <c>|</c>).</param>
    /// <param name="path">The file or directory: bare resolves relative to the workspace; absolute resolves in the execution environment.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public async Task<string> GrepAsync(
        [Description("An extended POSIX regular expression to search for in file contents (alternation with | works).")] string pattern,
        [Description("The file or directory to search. A bare path is relative to the workspace; defaults to the workspace.")] string? path = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            return "Provide a pattern to search for.";
        }

        (string containerPath, string? hostPath) = Resolve(path ?? Root);
        string? denied = await DenialAsync(containerPath, hostPath, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        // -e carries the pattern and -- ends the options, so a pattern or path that starts with a
        // dash is not read as an option.
        ProcessResult result;
        try
        {
            // Extended POSIX regular expressions (with | alternation) case-sensitive, printing
            // file:line matches for text files (-I skips binaries) recursively (-r). Exit 1 means NO
            // matches — a healthy "nothing found", not a failure; any other non-zero exit (e.g. a
            // permission-denied directory) is a failed search, reported as such rather than dressed up as no-matches.
            result = await _reporter.WhileWorkingAsync(
                $"Searching for {pattern}",
                token => _backend.ExecAsync("grep", ["-rnIE", "-e", pattern, "--", containerPath], token, _options.CommandTimeout),
                cancellationToken);
        }
        catch (Exception exception) when (IsIoException(exception))
        {
            return IoFailure("searching", containerPath, exception);
        }

        // Negative exit codes are treated as failures too, alongside anything above 1.
        if (result.ExitCode is < 0 or > 1)
        {
            string detail = string.IsNullOrWhiteSpace(result.Text) ? "the search failed" : OutputCap.Cap(result.Text);
            return $"Search failed at {containerPath}: {detail}";
        }

        string matches = string.IsNullOrWhiteSpace(result.Output) ? "No matches." : Cap(result.Output, MaxGrepLines);
        return result.Notice is null ? matches : $"{result.Notice}\n{matches}";
    }

    /// <summary>
    /// The file tools packaged as provider tool definitions — the tools the Model API is offered. Read tools go
    /// first, then the mutating ones unless <paramref name="readOnly"/>; when change-reason capture is available
    /// (the constructor was given <c>reasons</c>), <c>annotate</c> is offered too.
    /// </summary>
    /// <param name="readOnly">Whether to omit the mutating tools.</param>
    [RequiresUnreferencedCode("Builds AI functions from tool methods via reflection.")]
    public IReadOnlyList<AIFunction> ToFunctions(bool readOnly)
    {
        // Each tool is registered with OverridesBuiltInTool set, so each replaces the built-in
        // tool of the same name.
        List<AIFunction> functions =
        [
            CopilotTool.DefineTool(
                ReadFileAsync,
                OverrideBuiltIn,
                new AIFunctionFactoryOptions
                {
                    Name = "read",
                    Description =
                        $"Read a text file {_backend.EnvironmentPhrase}. A bare path is relative to the workspace; {PathAccessNote}. " +
                        $"Returns a window of lines with the total count, capped at {ToolOutputChannel.MaxTextChars} characters; page with startLine/endLine — the header names the next startLine until it says 'end of file'.",
                }),
            CopilotTool.DefineTool(
                ListFilesAsync,
                OverrideBuiltIn,
                new AIFunctionFactoryOptions
                {
                    Name = "list",
                    Description = $"List a directory {_backend.EnvironmentPhrase} (defaults to the workspace). Directories end with a slash.",
                }),
            CopilotTool.DefineTool(
                GrepAsync,
                OverrideBuiltIn,
                new AIFunctionFactoryOptions
                {
                    Name = "grep",
                    Description =
                        $"Search file contents recursively for an extended POSIX regular expression (alternation with | works) " +
                        $"{_backend.EnvironmentPhrase}, returning file:line matches. Defaults to the workspace.",
                }),
        ];

        // Mutating tools are added only when not read-only, and annotate only when reasons are
        // captured, matching the check inside AnnotateAsync.
        if (!readOnly)
        {
            functions.Add(CopilotTool.DefineTool(
                WriteFileAsync,
                OverrideBuiltIn,
                new AIFunctionFactoryOptions
                {
                    Name = "write",
                    Description =
                        $"Create or overwrite a text file {_backend.EnvironmentPhrase} with the given contents, creating parent " +
                        $"directories. A bare path is relative to the workspace; {PathAccessNote}. " +
                        "The reason parameter is required: state why the change was made.",
                }));
            functions.Add(CopilotTool.DefineTool(
                CreateFileAsync,
                OverrideBuiltIn,
                new AIFunctionFactoryOptions
                {
                    Name = "create",
                    Description =
                        $"Create a new text file {_backend.EnvironmentPhrase} with the given contents, creating parent directories. " +
                        $"It cannot be used if the file already exists. A bare path is relative to the workspace; {PathAccessNote}. " +
                        "The reason parameter is required: state why the change was made.",
                }));
            functions.Add(CopilotTool.DefineTool(
                EditFileAsync,
                OverrideBuiltIn,
                new AIFunctionFactoryOptions
                {
                    Name = "edit",
                    Description =
                        $"Replace an exact, unique block of text in a file {_backend.EnvironmentPhrase}. oldString must appear " +
                        $"exactly once. A bare path is relative to the workspace; {PathAccessNote}. " +
                        "The reason parameter is required: state why the change was made.",
                }));
            if (_reasons is not null)
            {
                functions.Add(CopilotTool.DefineTool(
                    AnnotateAsync,
                    OverrideBuiltIn,
                    new AIFunctionFactoryOptions
                    {
                        Name = "annotate",
                        Description =
                            $"Record a reason about a file or a range of lines in it {_backend.EnvironmentPhrase} without changing " +
                            "the file. Without a line range the reason applies to the whole file.",
                    }));
            }
        }

        return functions;
    }

    /// <summary>Reads a file's raw bytes; <c>Exists</c> is false when there is no file, and <c>Missing</c> names why a file that exists could not be read.</summary>
    private async Task<(bool Exists, byte[]? Bytes, string? Missing)> ReadBytesAsync(string containerPath, string? hostPath, CancellationToken cancellationToken)
    {
        if (hostPath is not null)
        {
            FileInfo file = new(hostPath);
            if (!file.Exists)
            {
                return (false, null, null);
            }

            try
            {
                // Length is read inside the try because the file can vanish after the Exists
                // check, and FileInfo.Length then throws FileNotFoundException, which is an
                // IOException. The size check comes before the read so an oversized file is never
                // loaded; the limit is 5 MiB (5 × 1024 × 1024 bytes).
                if (file.Length > MaxFileBytes)
                {
                    return (true, null, $"{file.Length} bytes; too large to read as text (limit {MaxFileBytes}).");
                }

                return (true, await File.ReadAllBytesAsync(hostPath, cancellationToken), null);
            }
            catch (Exception exception) when (IsIoException(exception))
            {
                return (true, null, $"the file could not be read ({exception.GetType().Name}: {exception.Message}).");
            }
        }

        // Environment-side file: its size via wc, then its content via the execution plane.
        // Anything but a clean non-negative size is treated as no file.
        ProcessResult probe = await _backend.ExecAsync(
            "sh",
            ["-c", "if [ -f \"$1\" ]; then wc -c < \"$1\"; else echo -1; fi", "_", containerPath],
            cancellationToken,
            _options.CommandTimeout);
        // The script receives the path as $1, with "_" filling $0, so the path is never spliced
        // into the script text. Trim drops wc's trailing newline and any padding. A non-file, a
        // directory included, prints -1, and unparsable output also counts as no file.
        if (!long.TryParse(probe.Output.Trim(), out long size) || size < 0)
        {
            return (false, null, null);
        }

        // The same 5 MiB limit as on the host applies, checked before any content is transferred.
        if (size > MaxFileBytes)
        {
            return (true, null, $"{size} bytes; too large to read as text (limit {MaxFileBytes}).");
        }

        // The content travels as base64 so the exec output carries the bytes unchanged.
        ProcessResult read = await _backend.ExecAsync(
            "base64",
            ["--", containerPath],
            cancellationToken,
            _options.CommandTimeout);
        // A failed base64 after a positive size probe is reported as no file, for instance when
        // the file was removed between the two commands. Output that does not decode is reported
        // as an existing file that could not be read.
        return !read.Ok
            ? (false, null, null)
            : TryDecodeBase64(read.Output, out byte[]? bytes)
                ? (true, bytes, null)
                : (true, null, "the file could not be decoded as text.");
    }

    /// <summary>
    /// Decodes base64 text read through the execution plane, ignoring line wrapping and carriage returns
    /// inserted by remote transports.
    /// </summary>
    private static bool TryDecodeBase64(string output, [NotNullWhen(true)] out byte[]? bytes)
    {
        try
        {
            // Only \n and \r are stripped; any other stray character makes FromBase64String throw
            // FormatException, which turns into false.
            bytes = Convert.FromBase64String(output.Replace("\n", string.Empty, StringComparison.Ordinal).Replace("\r", string.Empty, StringComparison.Ordinal));
            return true;
        }
        catch (FormatException)
        {
            bytes = null;
            return false;
        }
    }

    /// <summary>
    /// Resolves a tool path: a bare path is relative to the workspace root; an absolute path stays absolute.
    /// Either is normalized through <see cref="Canonicalize"/>. Returns the path the environment uses and its
    /// host path as the backend maps it — <c>null</c> when there is none, or when a container path maps onto
    /// the host outside the workspace.
    /// </summary>
    private (string ContainerPath, string? HostPath) Resolve(string path)
    {
        // A bare path is joined to the root before canonicalizing, so its ".." segments resolve
        // against the root. With root "/work", "src/./x/../y.cs" becomes "/work/src/y.cs" and
        // "../../etc" becomes "/etc". Because canonicalizing comes first, the backend mapping and
        // the workspace check never see . or .. segments.
        string containerPath = Canonicalize(path.StartsWith('/') ? path : Root + "/" + path);
        string? hostPath = _backend.HostPath(containerPath);

        // A container path mapped onto the host but outside the workspace is an execution-environment
        // file, not a host file: keep only its environment path, so no later step mistakes it for a host file.
        if (hostPath is not null && _backend.IsContainer && !WithinWorkspace(hostPath))
        {
            return (containerPath, null);
        }

        return (containerPath, hostPath);
    }

    /// <summary>When the absolute path is outside the workspace on a host backend: ask the user, else <c>null</c> = allowed.</summary>
    private async Task<string?> DenialAsync(string containerPath, string? hostPath, CancellationToken cancellationToken)
    {
        // There is no prompt in a container, nor when there is no host path, because such a path
        // exists only in the execution environment. Resolve already clears the host path of a
        // container path outside the workspace, so only a native host path outside the workspace
        // reaches the confirmation.
        if (_backend.IsContainer || hostPath is null || WithinWorkspace(hostPath))
        {
            return null;
        }

        return await _backend.HostAccess.ConfirmAsync($"access {hostPath} outside the workspace", cancellationToken)
            ? null
            : $"Denied: {containerPath} is outside the workspace and the user did not grant host access.";
    }

    /// <summary>Whether a resolved host path is the workspace root or beneath it.</summary>
    private bool WithinWorkspace(string hostPath) =>
        HostPaths.IsWithin(_realWorkspace ??= HostPaths.Real(Path.GetFullPath(_workspace)), HostPaths.Real(hostPath));

    /// <summary>The canonicalised workspace root, resolved once.</summary>
    private string? _realWorkspace;

    /// <summary>
    /// Records a change reason against the path relative to the repo root — the collector's key. A host path
    /// in the workspace maps back to its repo-relative path; other paths under the environment root drop that
    /// prefix; any other path keeps its own, without the leading slash.
    /// </summary>
    private void RecordReason(string containerPath, string? hostPath, string reason)
    {
        // Blank reasons are skipped too, so a mutation without one still succeeds but leaves no
        // change-log entry.
        if (_reasons is null || string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        _reasons.Record(RelativeToRepo(containerPath, hostPath), reason);
    }

    /// <summary>Maps the resolved paths to a repo-relative path for the change-log key.</summary>
    private string RelativeToRepo(string containerPath, string? hostPath)
    {
        // This shares the cached workspace root with WithinWorkspace; whichever runs first
        // computes it.
        string repo = _realWorkspace ??= HostPaths.Real(Path.GetFullPath(_workspace));
        if (hostPath is not null)
        {
            // A host path beneath the checkout root is keyed by its path relative to that root.
            string real = HostPaths.Real(hostPath);
            // The real != repo test keeps the workspace root itself out of this branch, where
            // slicing from repo.Length + 1 would run past the end of the string. With the root
            // "/home/u/repo", "/home/u/repo/src/a.cs" becomes "src/a.cs".
            if (HostPaths.IsWithin(repo, real) && real != repo)
            {
                return real[(repo.Length + 1)..];
            }
        }

        // This fallback works on the environment path. With root "/work", "/work/src/a.cs" becomes
        // "src/a.cs", and a path outside the root such as "/tmp/x" becomes "tmp/x". The trailing
        // slash in the prefix test keeps "/workshop/a" from matching "/work".
        string docker = Path.GetFullPath(Root);
        return containerPath.StartsWith(docker + "/", StringComparison.Ordinal)
            ? containerPath[(docker.Length + 1)..]
            : containerPath.TrimStart('/');
    }

    /// <summary>Whether a file exists on the path route chosen by <see cref="Resolve"/>.</summary>
    private async Task<bool> FileExistsAsync(string containerPath, string? hostPath, CancellationToken cancellationToken)
    {
        if (hostPath is not null)
        {
            return File.Exists(hostPath);
        }

        try
        {
            return (await _backend.ExecAsync("sh", ["-c", "test -f \"$1\"", "_", containerPath], cancellationToken, _options.CommandTimeout)).Ok;
        }
        catch (Exception exception) when (IsIoException(exception))
        {
            return false;
        }
    }

    /// <summary>Collapses a path's <c>.</c> and <c>..</c> segments and duplicate separators.</summary>
    private static string Canonicalize(string path)
    {
        List<string> segments = [];
        foreach (string segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
            {
                continue;
            }

            if (segment == "..")
            {
                // A ".." at the root is dropped rather than kept, so the result never climbs above
                // "/". An empty or all-slash path yields "/".
                if (segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }
            }
            else
            {
                segments.Add(segment);
            }
        }
        return "/" + string.Join('/', segments);
    }

    /// <summary>
    /// Writes a whole file behind its lock and verifies it; with <paramref name="createOnly"/> an existing
    /// file is refused.
    /// </summary>
    private async Task<string> WriteMutationAsync(string path, string content, string reason, bool createOnly, CancellationToken cancellationToken)
    {
        (string containerPath, string? hostPath) = Resolve(path);
        string? denied = await DenialAsync(containerPath, hostPath, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        try
        {
            return await MutatedAsync(containerPath, async () =>
            {
                // The existence check runs inside the lock, so of two concurrent creates of the
                // same file in this process, the second sees the first's file and is refused.
                if (createOnly && await FileExistsAsync(containerPath, hostPath, cancellationToken))
                {
                    return $"{containerPath} already exists; use edit to change it.";
                }

                string? failure = await WriteAndVerifyAsync(containerPath, hostPath, content, reason, cancellationToken);
                // The reported size is content.Length, a count of UTF-16 characters, not bytes on
                // disk.
                return failure ?? $"{(createOnly ? "Created " : "Wrote ")}{containerPath} ({content.Length} chars).";
            }, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return IoFailure("writing", containerPath, exception);
        }
    }

    /// <summary>
    /// Runs a file mutation behind a per-file lock — held for the mutation's whole life — so two
    /// concurrent mutations of the same file cannot interleave their read, write, and verify: one would
    /// verify the other's content (failing a write that did land, or passing a mutation that did not)
    /// and could record reasons against content it never produced. The lock is keyed by the file's
    /// environment path under the backend's host work directory.
    /// </summary>
    private async Task<string> MutatedAsync(string containerPath, Func<Task<string>> mutation, CancellationToken cancellationToken)
    {
        // The key starts with the backend's host work directory, so the same environment path
        // under different backends gets different locks. Every FileTools instance in the process
        // shares the static table, so they all use one lock per file. containerPath always starts
        // with a slash, so the key holds a double slash; that is harmless as long as every caller
        // builds the key the same way.
        string lockKey = _backend.HostWorkDir + "/" + containerPath;
        // Once added, an entry stays in the table, so every later mutation of that file waits on
        // the same semaphore. Removing an entry while a mutation holds it could hand a second
        // caller a fresh, unheld semaphore.
        SemaphoreSlim fileLock = FileLocks.GetOrAdd(lockKey, _ => new SemaphoreSlim(1));
        // The wait stays outside the try so that a wait cancelled before acquiring never reaches
        // the finally. Otherwise Release would free a slot this call never held and let two
        // mutations of the file run together.
        await fileLock.WaitAsync(cancellationToken);
        try
        {
            return await mutation();
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <summary>
    /// Writes back <paramref name="content"/>, verifies the file now holds exactly it, and records the
    /// reason on success — a change can only land in the change log as complete.
    /// </summary>
    /// <returns><c>null</c> on success; otherwise the failure message to report.</returns>
    private async Task<string?> WriteAndVerifyAsync(string containerPath, string? hostPath, string content, string reason, CancellationToken cancellationToken)
    {
        (string? failure, bool viaBackend) = await WriteTargetAsync(containerPath, hostPath, content, cancellationToken);
        if (failure is not null)
        {
            return failure;
        }

        // Verify what is now on disk before the reason is recorded.
        string? mismatch = await VerifyWriteAsync(containerPath, hostPath, content, viaBackend, cancellationToken);
        if (mismatch is not null)
        {
            return mismatch;
        }

        // The reason is recorded only after the write is verified, so a failed or mismatched write
        // never appears in the change log.
        RecordReason(containerPath, hostPath, reason);
        return null;
    }

    /// <summary>
    /// Confirms the file on disk now holds the intended content, so a mutation that reports success
    /// actually applied and landed: <c>null</c> when it did, otherwise the specific
    /// mismatch to report in place of completion.
    /// </summary>
    /// <param name="viaBackend">
    /// Whether the write went through the backend (verify through it) rather than into the host checkout
    /// directly (verify on the host).
    /// </param>
    private async Task<string?> VerifyWriteAsync(string containerPath, string? hostPath, string expected, bool viaBackend, CancellationToken cancellationToken)
    {
        byte[]? actual;
        try
        {
            actual = await ReadForVerificationAsync(containerPath, hostPath, viaBackend, cancellationToken);
        }
        catch (Exception exception) when (IsIoException(exception))
        {
            return $"{containerPath}: the write could not be verified (reading it back failed: {exception.GetType().Name}: {exception.Message}).";
        }

        if (actual is null)
        {
            return $"{containerPath}: the write could not be verified (the file could not be read back after the write).";
        }

        // The bytes are decoded as UTF-8 and compared as text, so a byte order mark, invalid bytes
        // or rewritten line endings all count as a mismatch.
        string text = Encoding.UTF8.GetString(actual);
        if (text == expected)
        {
            return null;
        }

        int offset = 0;
        while (offset < expected.Length && offset < text.Length && expected[offset] == text[offset])
        {
            offset++;
        }

        // When the lengths match but the texts differ, offset stops before the end, so indexing
        // both strings is in range. For example, expecting "abc" and finding "abd" reports offset
        // 2, 'c' against 'd'. Different lengths are reported by length alone: "abc" against "abcd"
        // gives 3 against 4 characters.
        string detail = expected.Length == text.Length
            ? $"first difference at offset {offset}: expected '{expected[offset]}', found '{text[offset]}'"
            : $"expected {expected.Length} characters, the file holds {text.Length}";
        return $"{containerPath}: the write could not be verified ({detail}).";
    }

    /// <summary>
    /// Reads back what actually lies on disk for verification, by the same route the write used: straight
    /// on the host for a host write, otherwise through the backend.
    /// </summary>
    private async Task<byte[]?> ReadForVerificationAsync(string containerPath, string? hostPath, bool viaBackend, CancellationToken cancellationToken)
    {
        // With viaBackend set, the read goes through the backend even when a host path exists, so
        // the check reads the same file the write went to.
        if (hostPath is not null && !viaBackend)
        {
            // No size limit applies here, unlike in ReadBytesAsync. An I/O exception is left to
            // VerifyWriteAsync, which turns it into a verification failure.
            return await File.ReadAllBytesAsync(hostPath, cancellationToken);
        }

        ProcessResult result = await _backend.ExecAsync("base64", ["--", containerPath], cancellationToken, _options.CommandTimeout);
        // A failed command or undecodable output yields null, which the caller reports as a file
        // that could not be read back.
        return result.Ok && TryDecodeBase64(result.Output, out byte[]? bytes) ? bytes : null;
    }

    /// <summary>
    /// Probes that the file can actually accept a write by opening it for writing without touching or
    /// truncating its contents — a real check of the worker's rights, where a synthetic UNIX-mode
    /// comparison could not see ownership at all.
    /// </summary>
    private static void ProbeWritable(string path)
    {
        // FileMode.Open fails on a missing file instead of creating it, and write access without
        // truncation leaves the contents as they were. FileShare.ReadWrite keeps other open
        // handles from making the probe fail, and the handle is closed at once.
        using (File.Open(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
        }
    }

    /// <summary>
    /// Renders a write failure with the information that would otherwise have to be guessed from the
    /// outside: the exception, the file's own ownership, and the identity the worker runs as — the
    /// comparison that makes a permission problem obvious at a glance.
    /// </summary>
    private async Task<string> WriteFailureMessageAsync(string containerPath, string hostPath, Exception exception, CancellationToken cancellationToken)
    {
        // Only an access denial gets the ownership and identity details; any other exception is
        // rendered like every other I/O failure.
        if (exception is not UnauthorizedAccessException)
        {
            return IoFailure("writing", containerPath, exception);
        }

        string parts = exception.GetType().Name + ": " + exception.Message;
        List<string> details = ["the write was denied (" + parts + ")"];

        // The file's ownership is read through the backend; the worker's identity from its own process status.
        string? owner = File.Exists(hostPath) ? await OwnershipOfAsync(containerPath, cancellationToken) : null;
        // Ownership is looked up only when the host file exists. stat's "%u %g %a" gives the
        // owner's uid, gid and octal mode.
        if (owner is not null)
        {
            details.Add($"the file is {owner}");
        }

        (string? worker, string? chownTarget) = WorkerIdentity();
        if (worker is not null)
        {
            details.Add($"the worker runs as {worker}");
        }

        // In a container, the chown advice is offered only once the worker's own uid:gid is known.
        details.Add(_backend.IsContainer
            ? (chownTarget is null ? "fix the file's ownership so the worker can write it" : $"fix ownership from the container: chown {chownTarget} {containerPath}")
            : "fix the file's ownership or mode (for example chmod u+w on it)");

        return containerPath + ": " + string.Join(", ", details) + ".";
    }

    /// <summary>The file's ownership through the backend, phrased with its uid, gid and mode, or <c>null</c> when it cannot be read.</summary>
    private async Task<string?> OwnershipOfAsync(string containerPath, CancellationToken cancellationToken)
    {
        try
        {
            ProcessResult probe = await _backend.ExecAsync("stat", ["-c", "%u %g %a", "--", containerPath], cancellationToken, _options.CommandTimeout);
            Ownership? owner = probe.Ok ? Ownership.Parse(probe.Output) : null;
            return owner is null ? null : $"owned by uid {owner.Uid} (gid {owner.Gid}) with mode {owner.Mode}";
        }
        catch (Exception exception) when (IsIoException(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// The worker's own identity as <c>uid U (gid G)</c>, plus the <c>uid:gid</c> target for a container
    /// chown — read from <c>/proc/self/status</c>, whose <c>Uid</c>/<c>Gid</c> lines carry the credentials.
    /// Windows has no such file.
    /// </summary>
    private static (string? Identity, string? ChownTarget) WorkerIdentity()
    {
        if (OperatingSystem.IsWindows())
        {
            return (null, null);
        }

        string?[] fields = { null, null };
        try
        {
            foreach (string line in File.ReadLines("/proc/self/status"))
            {
                int slot = line.StartsWith("Uid:", StringComparison.Ordinal) ? 0 : line.StartsWith("Gid:", StringComparison.Ordinal) ? 1 : -1;
                if (slot >= 0)
                {
                    string[] parts = line.Split('\t', StringSplitOptions.TrimEntries);
                    // Split on tabs, a Uid or Gid line reads "Uid:" followed by the real,
                    // effective, saved and filesystem IDs, so index 4 is the filesystem ID, the
                    // one file access is checked against. A line with fewer fields leaves an empty
                    // string, which makes the whole identity unknown.
                    fields[slot] = parts.Length > 4 ? parts[4] : string.Empty;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (null, null);
        }

        return fields[0]!.Length == 0 || fields[1]!.Length == 0
            ? (null, null)
            : ($"uid {fields[0]} (gid {fields[1]})", $"{fields[0]}:{fields[1]}");
    }

    /// <summary>Whether an exception is one a filesystem operation legitimately fails with.</summary>
    private static bool IsIoException(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception;

    /// <summary>Renders a filesystem failure as a tool result the agent can read, instead of a bare stack trace.</summary>
    private static string IoFailure(string operation, string containerPath, Exception exception) =>
        $"{containerPath}: {operation} failed ({exception.GetType().Name}: {exception.Message}).";

    /// <summary>Counts non-overlapping occurrences of <paramref name="value"/> in <paramref name="text"/>.</summary>
    private static int Count(string text, string value)
    {
        int count = 0;
        // The search resumes after the whole match, so overlapping matches count once: "aaa" holds
        // "aa" once. An empty value would never advance, which is why the edit tool refuses an
        // empty oldString before calling this.
        for (int position = text.IndexOf(value, StringComparison.Ordinal); position >= 0; position = text.IndexOf(value, position + value.Length, StringComparison.Ordinal))
        {
            count++;
        }

        return count;
    }

    /// <summary>Caps output at <paramref name="maxLines"/> lines, noting how many were dropped.</summary>
    private static string Cap(string text, int maxLines)
    {
        string[] lines = text.Split('\n');
        return lines.Length <= maxLines
            ? text
            : string.Join('\n', lines[..maxLines]) + $"\n… ({lines.Length - maxLines} more lines)";
    }

    /// <summary>Options for functions that map onto built-in tools.</summary>
    private static readonly CopilotToolOptions OverrideBuiltIn = new() { OverridesBuiltInTool = true };

    /// <summary>The lock objects of mutations, keyed by the file's lock key.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileLocks = new();
}
