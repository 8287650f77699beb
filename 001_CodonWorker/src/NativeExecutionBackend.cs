using Codon.Worker.Contracts;

namespace Codon.Worker;

/// <summary>
/// Runs the agent directly on the host machine (ExecutionMode.Native) in a local checkout:
/// no image build, no container — the first iteration of docs/ROADMAP.md#native-local-execution.
/// bash hands the agent the user's account: commands that are destructive, reach a remote host or
/// path, start a listener on every interface, leave the workspace, or run unreadable files are held
/// for the user's approval, and so is a login shell.
/// </summary>
public sealed class NativeExecutionBackend : IExecutionBackend
{
    private readonly string _workspace;
    private readonly WorkerOptions _options;
    private readonly HostAccess _hostAccess;
    /// <summary>
    /// Filtered once at construction; every command gets this same list.
    /// </summary>
    private readonly IReadOnlyList<(string Name, string Value)> _visibleEnvironment;

    public NativeExecutionBackend(
        string jobId, string workspace, WorkerOptions options, IReadOnlyList<Variable> environment,
        HostAccess hostAccess)
    {
        _workspace = workspace;
        _options = options;
        _hostAccess = hostAccess;
        // Created in the constructor, so construction fails, and no backend exists, when no
        // private terminal directory can be made.
        TerminalDir = CreateTerminalDir(jobId);
        // Only variables that ProjectVariables.Visible lets through reach host commands.
        _visibleEnvironment = [.. ProjectVariables.Visible(environment, false).Select(variable => (variable.Key, variable.Value))];
    }

    public string WorkDir => _workspace;
    public string HostWorkDir => _workspace;
    public string TerminalDir { get; }
    public bool IsContainer => false;
    /// <summary>
    /// A plain shell: no profile sourcing on the user's machine.
    /// </summary>
    public string ShellFlags => "-c";
    public HostAccess HostAccess => _hostAccess;
    public string EnvironmentPhrase => "on the host machine";

    public string EnvironmentPrompt =>
        $"You work directly on the host machine, in the local checkout at `{_workspace}` — that is your\n" +
        $"project (the git checkout) and your default location: a bare path like `src/App.cs` is relative\n" +
        $"to it. Stay inside the checkout: files outside it belong to the user's machine and reaching them\n" +
        $"requires the user's explicit confirmation, so do not roam the host filesystem. The file tools\n" +
        $"(`read`, `write`, `create`, `edit`, `list`, `grep`) and `bash` operate on the same host filesystem,\n" +
        $"so an edit is immediately visible to `bash` and vice versa. Read and edit with the file tools; build,\n" +
        $"test and run with `bash`.";

    public string SandboxPrompt =>
        "Your environment:\n" +
        "- You work directly on the host machine with its installed toolchain (SDKs, compilers, package\n" +
        "  managers, CLIs). There is no Docker container, no image build and no `codon-sandbox.dockerfile`\n" +
        "  to manage; `recreate_sandbox` and `docker_status` are not available.\n" +
        "- If a tool you need is missing, install it on the host with the platform's usual package manager.\n" +
        "- You run with the user's own privileges on their real machine: Commands that are destructive, " +
        "that reach a remote host or path, that start a network listener on all interfaces, that name a " +
        "path outside the workspace, that run a file whose contents cannot be reviewed, or that source the " +
        "user's profile through a login shell are held for the user's approval and are refused if they do " +
        "not grant it.\n" +
        "- Any command that runs longer than a minute (a dev server, a `watch` build) is automatically\n" +
        "  detached into a background terminal and hands you its id; never wait on such a task. Inspect\n" +
        "  it with `read_terminal`, send input with `run_in_terminal`, and stop it with `kill_terminal`\n" +
        "  once you are done — don't leave servers running. Every input sent to a running terminal on the host is held for the user's approval, because the running program's session state cannot be reviewed line by line.";

    public async Task<string?> PrepareAsync(AssignJob job, JobReporter reporter, CancellationToken cancellationToken)
    {
        // A missing checkout is an error, never created on the fly.
        if (!Directory.Exists(_workspace))
            throw new InvalidOperationException("The local checkout path does not exist: " + _workspace);
        // The desktop and browser features live inside the sandbox image; the host has no such layer,
        // and silently ignoring the request would lie to the user.
        if (job.DesktopEnvironment || job.BrowserAutomation)
        {
            // Cleared on the job itself, so downstream tools see the features as off.
            job.DesktopEnvironment = false;
            job.BrowserAutomation = false;
            await reporter.EventAsync("log",
                "Desktop and browser features are disabled: they can only be provisioned inside the container sandbox.", cancellationToken);
        }
        await reporter.EventAsync("log", $"Running natively on the host in {_workspace}; no container is started.", cancellationToken);
        return null;
    }

    public async Task CleanupAsync(bool preserveWorkspace, CancellationToken cancellationToken)
    {
        // The terminal directory's pid files are the only reference to the background processes a
        // terminal tool started — signal them before the directory goes, so a killed terminal tool
        // cannot leave a host port bound. Only the exact started process is signalled: the recorded
        // start-time identity is compared with a fresh read first, so a recycled pid is never killed.
        // TERM, a grace period, then KILL, to the process groups by default: the shell wrapper's exit
        // must not orphan whatever it started. A `setsid` command escapes the group and must be
        // terminated by the agent itself.
        var killAll =
            "codon_proc_field() {\n" +
            "  codon_field=$2\n" +
            "  set -- $(sed 's/^[0-9]* (.*) //' \"/proc/$1/stat\" 2>/dev/null)\n" +
            "  shift $((codon_field - 3)) 2>/dev/null && echo \"$1\"\n" +
            "}\n" +
            "codon_starttime() {\n" +
            "  if [ -r \"/proc/$1/stat\" ]; then\n" +
            "    codon_proc_field \"$1\" 22\n" +
            "  else\n" +
            "    ps -o lstart= -p \"$1\" 2>/dev/null | sed 's/^[[:space:]]*//;s/[[:space:]]*$//'\n" +
            "  fi\n" +
            "}\n" +
            "codon_group() {\n" +
            "  if [ -r \"/proc/$1/stat\" ]; then\n" +
            "    codon_proc_field \"$1\" 5\n" +
            "  else\n" +
            "    ps -o pgid= -p \"$1\" 2>/dev/null | tr -d ' '\n" +
            "  fi\n" +
            "}\n" +
            "codon_kill() {\n" +
            "  codon_pid=$1\n" +
            "  [ -n \"$codon_pid\" ] || return 0\n" +
            "  codon_recorded=$(cat \"$2\" 2>/dev/null)\n" +
            "  [ -n \"$codon_recorded\" ] || return 0\n" +
            "  [ \"$codon_recorded\" = \"$(codon_starttime \"$codon_pid\")\" ] || return 0\n" +
            "  [ \"$(codon_group \"$codon_pid\")\" = \"$codon_pid\" ] && kill -\"$3\" \"-$codon_pid\" 2>/dev/null\n" +
            "  kill -\"$3\" \"$codon_pid\" 2>/dev/null\n" +
            "}" +
            "\nd=" + ProcessRunner.ShellQuote(TerminalDir) + "\n" +
            "k() {\n" +
            "  for p in \"$d\"/*.pid; do\n" +
            "    [ -e \"$p\" ] || break\n" +
            "    codon_kill \"$(cat \"$p\" 2>/dev/null)\" \"${p%.pid}.ident\" \"$1\"\n" +
            "  done\n" +
            "}\n" +
            "k TERM\nsleep 0.3 2>/dev/null || sleep 1\nk KILL\n" +
            // Only the codon-owned directories are removed: the job directory, the then-empty
            // codon-term parent, and a private runtime root — never the user's $XDG_RUNTIME_DIR.
            "rm -rf \"$d\"\nc=$(dirname \"$d\")\nrmdir \"$c\" 2>/dev/null || true\nr=$(dirname \"$c\")\ncase \"${r##*/}\" in\n  " + RuntimeRootPrefix + "*) rmdir \"$r\" 2>/dev/null || true ;;\nesac";
        // In the script, sed strips "pid (comm) " because comm may contain spaces. The remaining
        // first word is field 3, so "shift n-3" selects field n: 22 shifts 19 to reach the start
        // time, and 5 shifts 2 to reach the process group. A group is signalled only when the pid
        // leads its own group. "sleep 1" covers shells without fractional sleep. rmdir removes a
        // parent only once it is empty, leaving other jobs' directories. The script's result is
        // ignored, so workspace cleanup still runs.
        await ProcessRunner.RunAsync("sh", ["-c", killAll], cancellationToken, _options.CommandTimeout);

        // The workspace is a codon-owned directory under the worker's workspace root — but the user's
        // own checkout when running with --local. Delete only what this run created, and only under
        // the root; a local checkout sits outside the root and is never deleted.
        var workspace = Path.GetFullPath(_workspace);
        // The separator keeps a sibling like root "/srv/w" from matching "/srv/w2/job". The root
        // itself never matches, so it is never deleted.
        var root = Path.GetFullPath(_options.WorkspaceRoot);
        if (!preserveWorkspace && workspace.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && Directory.Exists(_workspace))
        {
            // Deletion is best-effort: a locked or protected file leaves the workspace behind
            // rather than failing cleanup.
            try { Directory.Delete(_workspace, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public Task<ProcessResult> ExecAsync(string file, IReadOnlyList<string> args, CancellationToken cancellationToken, TimeSpan? timeout = null) =>
        // A caller's timeout wins; otherwise the worker's command timeout applies.
        ProcessRunner.RunAsync(file, args, cancellationToken, timeout ?? _options.CommandTimeout, _workspace,
            _visibleEnvironment.Count > 0 ? _visibleEnvironment : null, true);

    /// <summary>
    /// Environment and host paths coincide on the host.
    /// </summary>
    public string? HostPath(string environmentPath) => environmentPath;

    public async Task<string?> WriteTextAsync(string environmentPath, string content, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(environmentPath)!);
            await File.WriteAllTextAsync(environmentPath, content, cancellationToken);
            return null;
        }
        catch (IOException ex)
        {
            return "Could not write " + environmentPath + ": " + ex.Message;
        }
        catch (UnauthorizedAccessException)
        {
            return "Could not write " + environmentPath + ": access denied.";
        }
    }

    /// <summary>
    /// Only a missing file yields null. Read errors are not caught here.
    /// </summary>
    public async Task<byte[]?> CopyOutAsync(string environmentPath, CancellationToken cancellationToken) =>
        File.Exists(environmentPath) ? await File.ReadAllBytesAsync(environmentPath, cancellationToken) : null;

    // Name prefix of the private runtime root created under the temp directory; cleanup removes a
    // runtime root only when its name carries this prefix.
    private const string RuntimeRootPrefix = "codon-runtime-";

    /// <summary>
    /// Prefers <c>$XDG_RUNTIME_DIR</c> — a per-session, user-only tmpfs that logind removes at logout
    /// even when the worker dies uncleanly — and falls back to a private temp directory when the
    /// variable is unset or unusable. Either way the directory is user-only: any local process that
    /// can write into it could inject a signal target into cleanup.
    /// </summary>
    private static string CreateTerminalDir(string jobId)
    {
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        try
        {
            // An unset or whitespace XDG_RUNTIME_DIR goes straight to a fresh private temp root.
            return CreateTerminalDirUnder(string.IsNullOrWhiteSpace(runtime) ? NewRuntimeRoot() : runtime, jobId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Covers the symlink refusal and permission errors under XDG_RUNTIME_DIR. A failure
            // under the fresh root propagates.
            return CreateTerminalDirUnder(NewRuntimeRoot(), jobId);
        }
    }

    /// <summary>
    /// The name carries RuntimeRootPrefix, which is the only runtime root that cleanup will rmdir.
    /// </summary>
    private static string NewRuntimeRoot() =>
        Directory.CreateTempSubdirectory(RuntimeRootPrefix).FullName;

    // Both levels refuse an existing symbolic link and are made user-only.
    private static string CreateTerminalDirUnder(string runtimeRoot, string jobId) =>
        EnsurePrivateDirectory(EnsurePrivateDirectory(runtimeRoot, "codon-term"), jobId);

    private static string EnsurePrivateDirectory(string parent, string name)
    {
        var path = Path.Combine(parent, name);
        // Checked before creation: CreateDirectory on a symlink to a directory would succeed and
        // follow it.
        if (new DirectoryInfo(path).LinkTarget is not null)
            throw new IOException($"Refusing to use {path}: it is a symbolic link.");
        Directory.CreateDirectory(path);
        // Mode 0700 is applied even to a pre-existing directory. Windows keeps its default ACLs.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,
            UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        return path;
    }
}
