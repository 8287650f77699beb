using System.ComponentModel;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using GitHub.Copilot;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>
/// Tools for running long commands without blocking, backed by shell background jobs.
/// Each command's output is streamed to a log file as it runs; commands are detached
/// automatically after a few seconds and keep running until killed. All shell work runs
/// through the backend, so the commands run inside the sandbox or on the host, while the
/// approval guard and output handling stay where they are.
/// </summary>
public sealed class Terminals(IExecutionBackend backend, string authUrl, WorkerOptions options, JobReporter reporter)
{
    /// <summary>
    /// Entries are removed only when a command finishes before detaching or when it is killed.
    /// Exited terminals stay listed until killed.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly IExecutionBackend backend = backend;
    private readonly string authUrl = authUrl;
    private readonly WorkerOptions options = options;
    private readonly JobReporter reporter = reporter;

    /// <summary>
    /// Every terminal file is named "&lt;id&gt;.&lt;ext&gt;" in this directory: sh, run, log, in,
    /// pid and ident.
    /// </summary>
    private string Dir => backend.TerminalDir;

    // The destructive-command guard only runs on the host, so the note is omitted
    // for the sandbox.
    private string HostNote => backend.IsContainer
        ? string.Empty
        : " Commands that are destructive, that reach a remote host or path, that start a network " +
          "listener on all interfaces, that name a path outside the workspace, that run a file whose " +
          "contents cannot be reviewed, or that source the user's profile through a login shell are " +
          "held for the user's approval and are refused if they do not grant it.";

    // Input to a running terminal cannot be traced the way a command can, because the
    // running program's session state determines what it means.
    private string InputNote => backend.IsContainer
        ? string.Empty
        : " Every input sent to a running terminal on the host is held for the user's approval, because " +
          "the running program's session state cannot be reviewed line by line.";

    public async Task<string> BashAsync(
        [Description("The shell command to run, as a single line.")]
        string command,
        CancellationToken cancellationToken)
    {
        // The id is minted before the guard and is used only if the command starts.
        var id = NewId();
        string? reason;
        if (!backend.IsContainer)
        {
            reason = CommandGuard.Reason(command, backend.WorkDir);
            if (reason is not null && !await backend.HostAccess.ConfirmAsync(($"run a command that would {reason}"),
                cancellationToken))
            {
                return $"Denied: this command would {reason}. The user did not approve it; keep commands " +
                       "inside the workspace.";
            }
        }

        var start = await StartAsync(id, command, cancellationToken);
        if (!string.IsNullOrEmpty(start.Failure))
        {
            var placed = backend.IsContainer
                ? "The command could not be started in the container."
                : "The command could not be started on the host.";
            return placed + "\n" + OutputCap.Cap(Redact(start.Failure));
        }
        // An empty pid means the started shell never wrote its .pid file within the poll.
        if (string.IsNullOrEmpty(start.Pid))
        {
            return backend.IsContainer
                ? "The command could not be started in the container."
                : "The command could not be started on the host.";
        }

        // The session is registered before waiting, so a command still running after a cancelled
        // wait stays listed and can be killed.
        _sessions[id] = new Session(command, DateTimeOffset.UtcNow, start.Pid);
        var finished = await reporter.WhileWorkingAsync(
            $"Running `{Preview(command)}`", token => WaitAsync(start.Pid, token), cancellationToken);

        // A command that finishes within the detach period leaves no terminal behind: its files
        // and session are removed after the log is read.
        if (finished)
        {
            var output = await ReadLogAsync(id, cancellationToken);
            await CleanupAsync(id, cancellationToken);
            _sessions.TryRemove(id, out _);
            // Whitespace-only output is reported as "(no output)" rather than capped and redacted.
            var text = string.IsNullOrWhiteSpace(output) ? "(no output)" : OutputCap.Cap(Redact(output));
            return start.Notice is null ? text : start.Notice + "\n" + text;
        }

        var partial = await ReadLogAsync(id, cancellationToken);
        await reporter.EventAsync("log",
            $"Command detached as background terminal {id} after {options.DetachAfterSeconds}s.", cancellationToken);
        var detached = $"This command has run for over {options.DetachAfterSeconds}s, so it was detached into a " +
                       $"background terminal and is still running. Do not wait on it.\n\n" +
                       $"terminal_id: {id}\n\n" +
                       "Manage it with read_terminal, run_in_terminal, kill_terminal and list_terminals. Kill it " +
                       "when you no longer need it.\n\nOutput so far:\n" + OutputCap.Cap(Redact(partial));
        return start.Notice is null ? detached : start.Notice + "\n\n" + detached;
    }

    public async Task<string> ListTerminalsAsync(CancellationToken cancellationToken)
    {
        // The header row is left out when there are no terminals.
        if (_sessions.IsEmpty) return "There are no background terminals.";

        var lines = new List<string> { "id\tstate\tage\tcommand" };
        foreach (var (id, session) in _sessions)
        {
            // The age is whole seconds since BashAsync registered the session, not since the
            // process started.
            var running = await IsRunningAsync(session.Pid, cancellationToken);
            var age = (DateTimeOffset.UtcNow - session.StartedAt).TotalSeconds;
            lines.Add($"{id}\t{(running ? "running" : "exited")}\t{age:0}s\t{Preview(session.Command)}");
        }
        return string.Join("\n", lines);
    }

    public async Task<string> ReadTerminalAsync(
        [Description("The terminal id returned when a command was detached.")]
        string terminalId,
        CancellationToken cancellationToken)
    {
        if (!_sessions.TryGetValue(terminalId, out var session))
            return $"There is no background terminal '{terminalId}'. Use list_terminals to see the active ones.";

        var output = await ReadLogAsync(terminalId, cancellationToken);
        var running = await IsRunningAsync(session.Pid, cancellationToken);
        return $"Terminal {terminalId} is {(running ? "still running" : "finished")}.\n\n" +
               $"{(string.IsNullOrWhiteSpace(output) ? "(no output yet)" : OutputCap.Cap(Redact(output)))}";
    }

    public async Task<string> RunInTerminalAsync(
        [Description("The terminal id returned when a command was detached.")]
        string terminalId,
        [Description("The text to send to the terminal's input, as if typed and followed by Enter.")]
        string input,
        CancellationToken cancellationToken)
    {
        // Only ids minted by NewId pass this check, so the id placed in the pipe path is always 8
        // hex characters.
        if (!_sessions.ContainsKey(terminalId))
            return $"There is no background terminal '{terminalId}'. Use list_terminals to see the active ones.";

        if (!backend.IsContainer)
        {
            // This limit applies only on the host, where the input must be shown for approval.
            if (input.Length > MaxInput)
            {
                return "Denied: this input is longer than " + MaxInput + " characters and cannot be approved " +
                       "in one piece. Send it through `bash` instead.";
            }

            // Input to a running terminal is a command too.
            var reason = CommandGuard.Reason(input, backend.WorkDir) ?? "act through the running terminal's session state";
            // When the guard finds nothing, a generic reason is used, so on the host every input
            // is held for approval.
            if (!await backend.HostAccess.ConfirmAsync(($"type input that would {reason}: `{PreviewInput(input)}`"),
                cancellationToken))
            {
                return $"Denied: this input would {reason}. The user did not approve it; keep commands inside the " +
                       "workspace.";
            }
        }

        // The write targets a named pipe that the shell holds open, so it returns
        // without waiting for the shell to read the line. The input is base64 so that
        // it reaches the pipe exactly as sent, and it is never the format argument
        // to printf.
        var script =
            "printf '%s\\n' \"$(printf %s \"$2\" | base64 -d)\" > " + ProcessRunner.ShellQuote(Dir) + "/$1.in";
        // $1 is the terminal id and $2 the encoded input. Command substitution drops trailing
        // newlines before one is added, so "ls\n\n" arrives as "ls\n".
        var sent = await backend.ExecAsync("sh", ["-c", script, "_", terminalId, Base64(input)], cancellationToken,
            options.CommandTimeout);
        if (!sent.Ok)
            return $"Could not send input to terminal {terminalId}; its command may have exited.\n" +
                   OutputCap.Cap(Redact(sent.Text));
        return $"Sent input to terminal {terminalId}. Use read_terminal to see the result.";
    }

    public async Task<string> KillTerminalAsync(
        [Description("The terminal id returned when a command was detached.")]
        string terminalId,
        CancellationToken cancellationToken)
    {
        // The session is removed before anything is signalled, so any later call with this id
        // reports that there is no such terminal.
        if (!_sessions.TryRemove(terminalId, out _))
            return $"There is no background terminal '{terminalId}'. Use list_terminals to see the active ones.";

        // Identify before killing, so a recorded id reused by the system is never signalled.
        // The group kill only runs when the command is still its own process-group leader.
        var script =
            """
            codon_proc_field() {
              codon_field=$2
              set -- $(sed 's/^[0-9]* (.*) //' "/proc/$1/stat" 2>/dev/null)
              shift $((codon_field - 3)) 2>/dev/null && echo "$1"
            }
            codon_starttime() {
              if [ -r "/proc/$1/stat" ]; then
                codon_proc_field "$1" 22
              else
                ps -o lstart= -p "$1" 2>/dev/null | sed 's/^[[:space:]]*//;s/[[:space:]]*$//'
              fi
            }
            codon_group() {
              if [ -r "/proc/$1/stat" ]; then
                codon_proc_field "$1" 5
              else
                ps -o pgid= -p "$1" 2>/dev/null | tr -d ' '
              fi
            }
            codon_kill() {
              codon_pid=$1
              [ -n "$codon_pid" ] || return 0
              codon_recorded=$(cat "$2" 2>/dev/null)
              [ -n "$codon_recorded" ] || return 0
              [ "$codon_recorded" = "$(codon_starttime "$codon_pid")" ] || return 0
              [ "$(codon_group "$codon_pid")" = "$codon_pid" ] && kill -"$3" "-$codon_pid" 2>/dev/null
              kill -"$3" "$codon_pid" 2>/dev/null
            }
            """ +
            "\nd=" + ProcessRunner.ShellQuote(Dir) + "\n" +
            """
            pid=$(cat "$d/$1.pid" 2>/dev/null)
            codon_kill "$pid" "$d/$1.ident" TERM
            sleep 0.3 2>/dev/null || sleep 1
            codon_kill "$pid" "$d/$1.ident" KILL
            rm -f "$d/$1."* 2>/dev/null || true
            """;
        // TERM is sent first, then KILL after a short pause. Once the process has gone, its start
        // time reads empty and no longer matches, so the second codon_kill sends nothing. Every
        // file with the id prefix is then removed.
        await backend.ExecAsync("sh", ["-c", script, "_", terminalId], cancellationToken, options.CommandTimeout);
        return $"Killed terminal {terminalId}.";
    }

    private sealed record Session(string Command, DateTimeOffset StartedAt, string Pid);

    private sealed record StartOutcome(string Pid, string? Notice, string? Failure);

    /// <summary>
    /// Starts the command in the background and returns its process id.
    ///
    /// The command reads its input from a named pipe that is opened before it starts, its
    /// standard output and standard error go straight to its log file, and it is started
    /// in its own session when setsid is available.
    /// </summary>
    private async Task<StartOutcome> StartAsync(string id, string command, CancellationToken cancellationToken)
    {
        // This carries the same helpers as KillTerminalAsync so that the .ident it writes is
        // produced exactly as the kill script later reproduces it. It is written to the .run file
        // and started from there.
        var bootstrap =
            """
            codon_proc_field() {
              codon_field=$2
              set -- $(sed 's/^[0-9]* (.*) //' "/proc/$1/stat" 2>/dev/null)
              shift $((codon_field - 3)) 2>/dev/null && echo "$1"
            }
            codon_starttime() {
              if [ -r "/proc/$1/stat" ]; then
                codon_proc_field "$1" 22
              else
                ps -o lstart= -p "$1" 2>/dev/null | sed 's/^[[:space:]]*//;s/[[:space:]]*$//'
              fi
            }
            codon_group() {
              if [ -r "/proc/$1/stat" ]; then
                codon_proc_field "$1" 5
              else
                ps -o pgid= -p "$1" 2>/dev/null | tr -d ' '
              fi
            }
            codon_kill() {
              codon_pid=$1
              [ -n "$codon_pid" ] || return 0
              codon_recorded=$(cat "$2" 2>/dev/null)
              [ -n "$codon_recorded" ] || return 0
              [ "$codon_recorded" = "$(codon_starttime "$codon_pid")" ] || return 0
              [ "$(codon_group "$codon_pid")" = "$codon_pid" ] && kill -"$3" "-$codon_pid" 2>/dev/null
              kill -"$3" "$codon_pid" 2>/dev/null
            }
            """ +
            "\nd=" + ProcessRunner.ShellQuote(Dir) + "\n" +
            // The started process records its own id first, so a cancellation between
            // start and the poll below still leaves a control record to kill.
            "echo $$ > \"$d/" + id + ".pid\"\n" +
            "codon_starttime $$ > \"$d/" + id + ".ident\"\n" +
            "cd " + ProcessRunner.ShellQuote(backend.WorkDir) + " 2>/dev/null || true\n" +
            // Held open for reading and writing by the shell, so the fifo's open has
            // already resolved, and so a reader exits at end of input instead of
            // blocking once the shell is gone. A writer then finds the pipe alive
            // and does not wait for this shell to read its line.
            "exec 9<> \"$d/" + id + ".in\"\n" +
            // Replaces this shell with the command, its output going to the log and
            // its input coming from the pipe.
            "exec sh " + backend.ShellFlags + " \"$(cat \"$d/" + id + ".sh\")\" > \"$d/" + id + ".log\" 2>&1 <&9";
        var setup = (
            "d=" + ProcessRunner.ShellQuote(Dir) + "\n" +
            "mkdir -p \"$d\"\n" +
            "chmod 700 \"$d\"\n" +
            "printf %s \"$2\" | base64 -d > \"$d/$1.sh\"\n" +
            "printf %s \"$3\" | base64 -d > \"$d/$1.run\"\n" +
            ": > \"$d/$1.log\"\n" +
            // Cleared so the id can never be left holding an earlier command's input.
            "rm -f \"$d/$1.in\"\n" +
            "mkfifo \"$d/$1.in\"");
        // The command and the record that starts it travel encoded, so neither
        // travels as a value a container runtime translates and the host might
        // expand.
        var setupResult = await backend.ExecAsync("sh",
            ["-c", setup, "_", id, Base64(command), Base64(bootstrap)], cancellationToken, options.CommandTimeout);
        if (!setupResult.Ok)
            return new StartOutcome(string.Empty, null, setupResult.Text);

        // Output goes to /dev/null so the background shell does not hold this exec's output open.
        // The loop waits up to ten tries for the .pid file, about 1s, or 10s where sleep takes
        // only whole seconds. If the file is still empty, Pid is empty and BashAsync reports a
        // start failure.
        var start =
            "d=" + ProcessRunner.ShellQuote(Dir) + "\n" +
            "if command -v setsid >/dev/null 2>&1; then setsid sh \"$d/$1.run\" >/dev/null 2>&1 &\n" +
            "else sh \"$d/$1.run\" >/dev/null 2>&1 & fi\n" +
            "for _ in 1 2 3 4 5 6 7 8 9 10; do [ -s \"$d/$1.pid\" ] && break; sleep 0.1 2>/dev/null || sleep 1; done\n" +
            "cat \"$d/$1.pid\" 2>/dev/null";
        var result = await backend.ExecAsync("sh", ["-c", start, "_", id], cancellationToken, options.CommandTimeout);
        if (!result.Ok)
            return new StartOutcome(string.Empty, null, result.Text);
        // A notice from setup takes precedence over one from start.
        return new StartOutcome(result.Output.Trim(), setupResult.Notice ?? result.Notice, null);
    }

    /// <summary>
    /// Waits until the command exits or the detach period passes; true when it has exited.
    /// </summary>
    private async Task<bool> WaitAsync(string pid, CancellationToken cancellationToken)
    {
        // $2 is the detach period in whole seconds, measured from when the script starts.
        var script = "end=$(( $(date +%s) + $2 ))\n" +
                     "while kill -0 \"$1\" 2>/dev/null; do\n" +
                     "  [ \"$(date +%s)\" -ge \"$end\" ] && break\n" +
                     "  sleep 0.2 2>/dev/null || sleep 1\n" +
                     "done\n" +
                     "kill -0 \"$1\" 2>/dev/null && echo running || echo done";
        // The script bounds itself, so the backend gets room for it rather than its own default.
        var result = await backend.ExecAsync("sh",
            ["-c", script, "_", pid,
                options.DetachAfterSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)],
            cancellationToken, options.DetachAfter + TimeSpan.FromSeconds(20));
        // Empty or failed output does not end in "done", so the command is treated as still
        // running and is detached.
        return result.Output.Trim().EndsWith("done", StringComparison.Ordinal);
    }

    private async Task<bool> IsRunningAsync(string pid, CancellationToken cancellationToken)
    {
        var result = await backend.ExecAsync("sh", ["-c", "kill -0 \"$1\" 2>/dev/null && echo running || echo done",
            "_", pid], cancellationToken, options.CommandTimeout);
        // Empty output counts as not running, so a failed check lists the terminal as exited.
        return result.Output.Trim().EndsWith("running", StringComparison.Ordinal);
    }

    private async Task<string> ReadLogAsync(string id, CancellationToken cancellationToken)
    {
        // The id is passed as $1 and quoted inside the path. A missing log yields empty output
        // rather than a failure.
        var result = await backend.ExecAsync("sh",
            ["-c", "cat " + ProcessRunner.ShellQuote(Dir) + "/\"$1\".log 2>/dev/null || true", "_", id],
            cancellationToken, options.CommandTimeout);
        return result.Output;
    }

    private Task<ProcessResult> CleanupAsync(string id, CancellationToken cancellationToken)
        => backend.ExecAsync("sh", ["-c", "rm -f " + ProcessRunner.ShellQuote(Dir) + "/\"$1\".* 2>/dev/null || true",
            "_", id], cancellationToken, options.CommandTimeout);

    /// <summary>
    /// The id is the first 8 hex characters of a new GUID.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..8];

    // Encodes a payload so that no bytes outside base64's own alphabet take part
    // in anything.
    private static string Base64(string value)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    // The longest input that can be approved in one piece.
    private const int MaxInput = 4000;

    // Enough of a pending input to judge: paths, hosts and commands sit early in a line.
    private const int MaxInputPreview = 240;

    /// <summary>
    /// Commands are cut to 60 characters for progress messages and listings.
    /// </summary>
    private static string Preview(string command) => command.Length <= 60 ? command : command[..60] + "…";

    private static string PreviewInput(string input)
    {
        // Control characters become spaces so that newlines or escapes in the input cannot reshape
        // the approval prompt.
        var quoted = new string(input.Select(character => char.IsControl(character) ? ' ' : character).ToArray());
        if (quoted.Length <= MaxInputPreview)
            return quoted;

        const int edge = 120;
        // A 1000-character input shows its first 120 and last 120 characters followed by "(1000
        // chars)".
        return $"{quoted[..edge]}…{quoted[^edge..]} ({input.Length} chars)";
    }
    /// <summary>
    /// The auth URL is replaced with "&lt;remote&gt;" in any text returned to the model.
    /// </summary>
    private string Redact(string text) => Secrets.Redact(text, authUrl, "<remote>");

    /// <summary>Exposes the terminal tools as a low-level tool set.</summary>
    [RequiresUnreferencedCode("Builds AI functions from tool methods via reflection.")]
    public IReadOnlyList<AIFunction> ToFunctions()
        => [
            CopilotTool.DefineTool(BashAsync,
                new CopilotToolOptions { OverridesBuiltInTool = true },
                new AIFunctionFactoryOptions
                {
                    Name = "bash",
                    Description = $"Run a shell command {backend.EnvironmentPhrase} (the only shell available). " +
                                  $"A command that runs longer than {options.DetachAfterSeconds}s is automatically detached into a " +
                                  "background terminal and its id is returned, so long-running tasks like " +
                                  "servers or watch builds never block you; manage those with read_terminal, " +
                                  "run_in_terminal, kill_terminal and list_terminals." + HostNote
                }),
            AIFunctionFactory.Create(ListTerminalsAsync, new AIFunctionFactoryOptions
            {
                Name = "list_terminals",
                Description = "List the background terminals detached from long-running commands, with their state."
            }),
            AIFunctionFactory.Create(ReadTerminalAsync, new AIFunctionFactoryOptions
            {
                Name = "read_terminal",
                Description = "Read the accumulated output of a background terminal by its id."
            }),
            AIFunctionFactory.Create(RunInTerminalAsync, new AIFunctionFactoryOptions
            {
                Name = "run_in_terminal",
                Description = "Send a line of input to a background terminal's standard input by its id." + InputNote
            }),
            AIFunctionFactory.Create(KillTerminalAsync, new AIFunctionFactoryOptions
            {
                Name = "kill_terminal",
                Description = "Kill a background terminal by its id and free its resources."
            })
        ];
}
