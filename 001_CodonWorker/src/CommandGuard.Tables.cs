using System.Buffers;

namespace Codon.Worker;

// The entry that drives the other parts, the helpers they share for redirections, and the
// vocabulary the checks read.
public static partial class CommandGuard
{
    /// <summary>
    /// Why running the command natively on the host needs the user's consent, as a phrase that
    /// follows "would"; null when it stays inside the checkout at <paramref name="root"/>.
    /// </summary>
    public static string? Reason(string command, string root) => Reason(command, HostPaths.Real(root), 0);

    /// <summary>
    /// A command one level into another: consumed when its output feeds another command, literal
    /// when its text was single-quoted where it came from. Heredoc bodies, substitutions,
    /// redirections and pipes are read first, then each simple command on its own.
    /// </summary>
    static string? Reason(string command, string root, int depth, bool consumed = false, bool literal = false)
    {
        // As with substitutions, past a few levels of nested scripts the answer errs on the side of
        // caution
        if (depth > 4) return "run scripts nested too deeply to review";
        var (text, sources, unterminated) = Heredocs(command);
        if (unterminated) return "run a heredoc or here-string whose text cannot be read for review";
        foreach (var source in sources)
            if (HeredocReason(source, root, depth, consumed) is { } heredoc) return heredoc;
        // Only the outermost substitutions are read here; the ones inside them are read with their
        // own command, one level deeper.
        var spans = Substitutions(text).ToList();
        foreach (var (start, end) in spans.Where(span => !spans.Exists(outer => outer.Start < span.Start && span.End < outer.End)))
        {
            if (Reason(text[(text[start] == '$' ? start + 2 : start + 1)..end], root, depth + 1) is { } inner) return inner;
            if (SubstitutionAtCommandPosition(text, start, root, literal, depth)) return "run the output of a command substitution as a command, which cannot be reviewed";
        }
        if (Redirects(text, root) is { } redirect) return redirect;
        var masked = Masked(text);
        if (PipedScript(masked, root) is { } piped) return piped;
        // Segments end at an unquoted separator; the `&` of a redirection ends one only as part of
        // `|&`, and a segment whose output a pipe carries on is consumed.
        var quoted = QuotedPositions(text);
        var from = 0;
        for (var index = 0; index <= masked.Length; index++)
        {
            if (index < masked.Length && (quoted[index] || !(masked[index] == '&' && Redirected(masked, index) ? index > 0 && masked[index - 1] == '|' : SeparatorValues.Contains(masked[index])))) continue;
            var pipe = index < masked.Length && masked[index] == '|' && (index + 1 == masked.Length || masked[index + 1] != '|') && (index == 0 || masked[index - 1] != '|');
            if (Review(masked[from..index].Trim('{', '}', ' ', '\t'), root, depth, consumed || pipe) is { } reason) return reason;
            from = index + 1;
        }
        return InlineScan(text, root, depth);
    }

    /// <summary>
    /// Whether a program runs what arrives on its standard input as a script: a shell given no
    /// script (or `-s`), an interpreter given neither program text nor a file (or `-` before it), a
    /// positional program whose program file is `-`.
    /// </summary>
    static bool ReadsPipedScript(string program, List<string> arguments)
    {
        if (ShellPrograms.Contains(program, StringComparer.OrdinalIgnoreCase))
            return ReadsStdin(arguments) || !arguments.Exists(argument => ShellScript(Normalize(argument))) && !ShellScriptFile(arguments);
        if (Interpreter(program) is not { } interpreter) return false;
        var valueOptions = InterpreterValueOptions.GetValueOrDefault(interpreter, []);
        if (InertSubcommands.ContainsKey(interpreter)) return RunsStdinOperand(interpreter, Operands(arguments, valueOptions), arguments);
        if (PositionalProgram(program)) return arguments.Where((argument, index) => ProgramFileOption(argument) && index + 1 < arguments.Count && arguments[index + 1] == "-").Any();
        return InlineCode(program, arguments) is null && Operands(arguments.TakeWhile(argument => argument != "-").ToList(), valueOptions).Count == 0;
    }

    /// <summary>The words less every redirection, and less the target of an operator that stands alone.</summary>
    static List<string> WithoutRedirections(List<string> words)
    {
        var kept = new List<string>();
        for (var index = 0; index < words.Count; index++)
        {
            if (!Redirection(words[index])) kept.Add(words[index]);
            else if (words[index].TrimStart("0123456789".ToCharArray()).All(character => character is '<' or '>' or '&' or '|' or '-')) index++;
        }
        return kept;
    }

    static string WithoutRedirections(string segment) =>
        string.Join(' ', WithoutRedirections(segment.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).ToList()));

    /// <summary>Whether a word is a redirection: `&gt;`, `&lt;` or `&amp;&gt;`, after an optional descriptor number.</summary>
    static bool Redirection(string word)
    {
        var operation = word.TrimStart("0123456789".ToCharArray());
        return operation.StartsWith('<') || operation.StartsWith('>') || operation.StartsWith("&>", StringComparison.Ordinal);
    }

    /// <summary>Whether the `&amp;` at index belongs to a redirection (`&gt;&amp;`, `&lt;&amp;`, `&amp;&gt;`) or to `|&amp;`.</summary>
    static bool Redirected(string command, int index) =>
        index > 0 && command[index - 1] is '<' or '>' or '|' || index + 1 < command.Length && command[index + 1] == '>';

    /// <summary>The characters a quote covers outside any substitution.</summary>
    static bool[] QuotedPositions(string command)
    {
        var quoted = new bool[command.Length];
        foreach (var _ in Substitutions(command, quoted)) { }
        return quoted;
    }

    // What ends a command's segment.
    static readonly char[] Separators = ['\n', '\r', '&', '(', ')', ';', '|'];
    static readonly SearchValues<char> SeparatorValues = SearchValues.Create(Separators);

    // What separates the names in program text; `/`, `.`, `$`, `~`, `:` and `\` stay in a name.
    static readonly char[] CodeDelimiters = ['\t', '\n', '\r', ' ', '!', '"', '&', '\'', '(', ')', '+', ',', ';', '<', '=', '>', '[', ']', '`', '{', '|', '}'];

    // What a version suffix on a program name is made of, as in `perl5` or `lua5.4`.
    static readonly char[] VersionCharacters = "0123456789.".ToCharArray();

    static readonly string[] ShellPrograms = ["sh", "bash", "zsh", "dash", "ash", "ksh", "mksh", "fish", "csh", "tcsh"];

    // Shells that read the file `ENV` names.
    static readonly string[] EnvShells = ["sh", "dash", "ash", "ksh", "mksh"];

    // Shell options that take the next word as their value.
    static readonly string[] ShellValueOptions = ["-o", "+o", "-O", "+O", "--rcfile", "--init-file"];

    // Words that introduce a command, and the keywords of compound commands.
    static readonly string[] CommandIntroducers = ["!", "if", "then", "elif", "else", "while", "until", "do", "function"];
    static readonly string[] GroupKeywords = ["for", "select", "case", "if", "then", "elif", "else", "fi", "while", "until", "do", "done", "esac"];

    // Programs that run the command after their own options and operands.
    static readonly string[] Wrappers = ["builtin", "command", "env", "eval", "exec", "flock", "ionice", "nice", "nohup", "setsid", "stdbuf", "time", "timeout", "xargs"];
    static readonly Dictionary<string, string[]> WrapperValueOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["env"] = ["-u", "--unset", "-C", "--chdir"],
        ["exec"] = ["-a"],
        ["flock"] = ["-w", "--timeout", "-E", "--conflict-exit-code"],
        ["ionice"] = ["-c", "--class", "-n", "--classdata"],
        ["nice"] = ["-n", "--adjustment"],
        ["stdbuf"] = ["-i", "-o", "-e", "--input", "--output", "--error"],
        ["time"] = ["-f", "--format", "-o", "--output"],
        ["timeout"] = ["-s", "--signal", "-k", "--kill-after"],
        ["xargs"] = ["-a", "--arg-file", "-d", "--delimiter", "-E", "-I", "-L", "-n", "--max-args", "-P", "--max-procs", "-s", "--max-chars"],
    };
    // Options that take the command as their value.
    static readonly Dictionary<string, string[]> WrapperCommandOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["env"] = ["-S", "--split-string"],
        ["flock"] = ["-c", "--command"],
    };
    // Operands a wrapper takes before the command: a duration, a lock file.
    static readonly Dictionary<string, int> WrapperOperands = new(StringComparer.OrdinalIgnoreCase) { ["timeout"] = 1, ["flock"] = 1 };
    // `eval` runs its words as script text and `env` runs a word split out of one that reads as an
    // assignment; only `env` needs that splitting.
    static readonly string[] ExecutingWrappers = ["eval", "env"];
    static readonly string[] SplittingWrappers = ["env"];
    // A wrapper that starts a login shell with `-l`, or with an `-a` name starting with `-`.
    static readonly string[] LoginWrappers = ["exec"];

    // Programs that hand their operands to a shell.
    static readonly string[] ExecutorPrograms = ["watch", "parallel", "entr", "script", "tmux"];

    // Programs that take piped input as arguments, and programs such arguments reach harmlessly.
    static readonly string[] ArgumentConsumers = ["xargs", "parallel"];
    static readonly string[] InertPrograms = ["echo", "printf", "ls", "cat", "wc", "head", "tail", "grep", "stat", "file", "basename", "dirname", "du", "realpath", "readlink"];

    // The actions of `find` that run a command.
    static readonly string[] ExecCommands = ["-exec", "-execdir", "-ok", "-okdir"];

    static readonly string[] PrivilegedPrograms =
    [
        "sudo", "doas", "su", "pkexec", "runuser", "chroot", "nsenter", "mount", "umount", "systemctl", "service", "launchctl",
        "shutdown", "reboot", "poweroff", "halt", "killall", "pkill", "crontab", "sysctl", "modprobe", "iptables",
        "useradd", "usermod", "userdel", "passwd", "apt", "apt-get", "dnf", "yum",
    ];
    static readonly string[] RemotePrograms = ["ssh", "scp", "sftp", "ftp", "telnet", "mosh", "nc", "ncat", "netcat", "socat"];
    static readonly string[] TransferPrograms = ["curl", "wget", "rsync"];
    // Clients whose `-h`/`--host` names the host.
    static readonly string[] RemoteHostOptionPrograms = ["redis-cli", "mysql", "mariadb", "psql", "mongo", "mongosh"];
    static readonly string[] HostValueOptions = ["-h", "--host"];
    static readonly string[] CurlValueOptions =
    [
        "-o", "--output", "-d", "--data", "--data-binary", "--data-raw", "--data-urlencode", "-H", "--header", "-u", "--user",
        "-A", "--user-agent", "-e", "--referer", "-X", "--request", "-T", "--upload-file", "-F", "--form", "-b", "--cookie",
        "-c", "--cookie-jar", "-K", "--config", "-x", "--proxy", "-w", "--write-out", "-m", "--max-time", "-r", "--range",
        "-E", "--cert", "-C", "--continue-at", "-U", "--proxy-user", "-D", "--dump-header", "--connect-timeout", "--resolve",
    ];
    static readonly string[] CurlShortValueOptions = ["-o", "-d", "-H", "-u", "-A", "-e", "-X", "-T", "-F", "-b", "-c", "-K", "-x", "-w", "-m", "-r", "-E", "-C", "-U", "-D"];
    static readonly string[] WgetValueOptions =
    [
        "-O", "--output-document", "-o", "--output-file", "-a", "--append-output", "-e", "--execute", "-i", "--input-file",
        "-P", "--directory-prefix", "-U", "--user-agent", "--header", "--user", "--password", "-t", "--tries", "-T", "--timeout",
        "-w", "--wait", "-Q", "--quota", "-l", "--level", "-A", "--accept", "-R", "--reject", "-D", "--domains",
        "--post-data", "--post-file", "--body-data", "--body-file", "--method", "--referer",
    ];
    static readonly string[] WgetShortValueOptions = ["-O", "-o", "-a", "-e", "-i", "-P", "-U", "-t", "-T", "-w", "-Q", "-l", "-A", "-R", "-D"];
    static readonly string[] UploadFileOptions = ["-T", "--upload-file", "--post-file", "--body-file"];
    static readonly string[] UploadDataOptions = ["-d", "--data", "--data-binary", "--data-ascii", "--json"];
    static readonly string[] UploadFormOptions = ["-F", "--form"];
    static readonly string[] ExitFlags = ["-h", "-help", "--help", "-V", "-version", "--version"];
    static readonly string[] ServeSubcommands = ["http", "sse", "streamable-http"];
    static readonly string[] ServePortOptions = ["-p", "--port"];

    // Programs whose operands are text they print or read, and programs that search.
    static readonly string[] TextPrograms = ["cat", "echo", "printf"];
    static readonly string[] SearchPrograms = ["grep", "egrep", "fgrep", "rg", "ag", "ack"];
    static readonly string[] SearchRegexpOptions = ["-e", "--regexp"];
    static readonly string[] SearchPatternOptions = ["-e", "--regexp", "-f", "--file"];
    static readonly string[] SearchValueOptions =
    [
        "-e", "--regexp", "-f", "--file", "-A", "-B", "-C", "-m", "--max-count", "-d", "-D", "-g", "--glob", "-t", "--type",
        "-T", "--type-not", "-M", "-j", "--threads", "--include", "--exclude", "--exclude-dir", "--max-depth",
    ];

    static readonly string[] GitValueOptions = ["-C", "-c", "--git-dir", "--work-tree", "--namespace", "--super-prefix", "--config-env", "-f", "--file", "--blob"];
    static readonly string[] GitConfigurationOptions = ["-c", "--config-env"];
    static readonly string[] GitOutsideWorkspaceOptions = ["--global", "--system"];
    static readonly string[] GitRemoteWritingSubcommands = ["push", "send-pack"];
    static readonly string[] GitRemoteWritingPrograms = ["git-push", "git-send-pack"];
    static readonly string[] GitConfigPrograms = ["git-config"];
    const string GitConfigSubcommand = "config";
    // Configuration keys whose value git runs.
    static readonly string[] GitExecutionKeys = ["core.pager", "core.editor", "core.askPass", "core.fsmonitor", "core.hooksPath", "core.gitProxy", "sequence.editor", "uploadpack.packObjectsHook"];
    // Variables that make git run a command, or configure it as a whole.
    static readonly string[] GitExecutionVariables = ["GIT_SSH", "GIT_SSH_COMMAND", "GIT_EDITOR", "GIT_SEQUENCE_EDITOR", "GIT_PAGER", "GIT_ASKPASS", "GIT_EXTERNAL_DIFF", "GIT_PROXY_COMMAND", "GIT_EXEC_PATH", "GIT_TEMPLATE_DIR"];
    const string GitConfigurationPrefix = "GIT_CONFIG";
    static readonly string[] GitLocationVariables = ["GIT_DIR", "GIT_WORK_TREE", "GIT_INDEX_FILE", "GIT_OBJECT_DIRECTORY", "GIT_ALTERNATE_OBJECT_DIRECTORIES", "GIT_COMMON_DIR"];
    // Variables that load code into the program started with them; `LUA_INIT` has versioned forms.
    static readonly string[] CodeExecutionVariables = ["LD_PRELOAD", "LD_AUDIT", "DYLD_INSERT_LIBRARIES", "NODE_OPTIONS", "PERL5OPT", "RUBYOPT"];
    const string LuaInitPrefix = "LUA_INIT";

    const string DestructiveTreeReason = "delete the whole workspace";

    // Interpreters and the options that take their program text; none for a positional program,
    // whose first operand is its program text.
    static readonly Dictionary<string, string[]> Interpreters = new(StringComparer.OrdinalIgnoreCase)
    {
        ["python"] = ["-c"],
        ["python2"] = ["-c"],
        ["python3"] = ["-c"],
        ["pypy"] = ["-c"],
        ["node"] = ["-e", "--eval", "-p", "--print"],
        ["nodejs"] = ["-e", "--eval", "-p", "--print"],
        ["ruby"] = ["-e"],
        ["jruby"] = ["-e"],
        ["perl"] = ["-e", "-E"],
        ["php"] = ["-r"],
        ["lua"] = ["-e"],
        ["luajit"] = ["-e"],
        ["Rscript"] = ["-e"],
        ["awk"] = [],
        ["gawk"] = [],
        ["mawk"] = [],
        ["nawk"] = [],
        ["sed"] = [],
        ["jq"] = [],
    };
    static readonly Dictionary<string, string[]> InterpreterValueOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["python"] = ["-W", "-X"],
        ["python2"] = ["-W", "-X"],
        ["python3"] = ["-W", "-X"],
        ["pypy"] = ["-W", "-X"],
        ["node"] = ["-r", "--require", "--import", "--loader", "--input-type"],
        ["nodejs"] = ["-r", "--require", "--import", "--loader", "--input-type"],
        ["ruby"] = ["-r", "-I", "-C", "-E", "-F"],
        ["jruby"] = ["-r", "-I", "-C", "-E", "-F"],
        ["perl"] = ["-I"],
        ["php"] = ["-c", "-d", "-z", "-t"],
        ["lua"] = ["-l"],
        ["luajit"] = ["-l"],
        ["awk"] = ["-F", "-v", "-f"],
        ["gawk"] = ["-F", "-v", "-f"],
        ["mawk"] = ["-F", "-v", "-f"],
        ["nawk"] = ["-F", "-v", "-f"],
        ["sed"] = ["-f", "--file", "-l"],
        ["jq"] = ["-f", "--from-file", "--indent", "-L"],
    };
    // Options that take two values.
    static readonly Dictionary<string, string[]> InterpreterMultiValueOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jq"] = ["--arg", "--argjson", "--slurpfile", "--rawfile"],
    };
    // jq options whose second value is a file it reads.
    static readonly string[] JqFileReadOptions = ["--slurpfile", "--rawfile"];
    // Programs that run a file only through a subcommand, and their subcommands that run none.
    static readonly Dictionary<string, string[]> InertSubcommands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["deno"] = ["fmt", "lint", "check", "doc", "info", "types", "completions", "upgrade", "help"],
        ["go"] = ["build", "clean", "doc", "env", "fmt", "get", "help", "install", "list", "mod", "version", "vet", "work"],
    };
    // Programs whose program text cannot be reviewed, and the options that take it.
    static readonly Dictionary<string, string[]> OpaqueCodeOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["osascript"] = ["-e"],
        ["expect"] = ["-c"],
        ["gdb"] = ["-ex", "--eval-command", "-iex", "--init-eval-command"],
        ["vim"] = ["-c", "--cmd"],
        ["nvim"] = ["-c", "--cmd"],
        ["emacs"] = ["--eval"],
        ["pwsh"] = ["-c", "-Command", "-command", "-EncodedCommand", "-encodedcommand"],
        ["powershell"] = ["-c", "-Command", "-command", "-EncodedCommand", "-encodedcommand"],
    };
    // Programs that run a script file and take no program text.
    static readonly string[] ScriptRunners = ["tclsh", "wish", "bats"];

    // What program text calls or loads to run a command, signal a process, call native code or
    // reach the network.
    static readonly string[] BacktickEngines = ["perl", "ruby", "php"];
    static readonly string[] ProcessModules = ["subprocess", "child_process", "Open3", "IPC::Open2", "IPC::Open3", "IPC::Run"];
    static readonly string[] DynamicImportModules = ["subprocess", "child_process"];
    static readonly string[] ProcessCalls = ["system", "exec", "popen", "spawn", "execSync", "spawnSync", "execFile", "execFileSync", "shell_exec", "passthru", "proc_open", "pcntl_exec", "qx"];
    static readonly string[] ProcessCallSuffixes = ["system", "popen", "spawn", "spawnSync", "execSync", "execFile", "execFileSync", "execv", "execve", "execvp", "execl", "execlp", "spawnv", "spawnl", "check_output", "check_call", "getoutput", "getstatusoutput"];
    static readonly string[] SignalCalls = ["kill", "killpg", "posix_kill", "pidfd_send_signal", "sigqueue"];
    static readonly string[] ForeignFunctionModules = ["ctypes", "cffi", "Fiddle", "ffi-napi", "FFI", "dlopen"];
    static readonly string[] NetworkCalls =
    [
        "socket", "urllib", "urllib2", "urllib3", "requests", "httpx", "aiohttp", "http", "https", "http.client", "smtplib", "ftplib",
        "telnetlib", "net", "tls", "dgram", "fetch", "XMLHttpRequest", "WebSocket", "axios", "Net::HTTP", "LWP", "IO::Socket",
        "HTTP::Tiny", "open-uri", "TCPSocket", "UDPSocket", "fsockopen", "curl_init",
    ];
    // awk reaches the network through its special files.
    static readonly string[] ScriptEngines = ["awk", "gawk", "mawk", "nawk"];
    static readonly string[] ScriptNetworkCalls = ["/inet", "/inet4", "/inet6"];
    // Substrings of program text that decode, open a file, evaluate a string, or run what was decoded.
    static readonly string[] InlineDecoders = ["base64", "b64decode", "atob(", "unhexlify", "fromhex", "fromCharCode", "codecs.decode", "rot13", "chr(", "pack("];
    static readonly string[] InlineFileCalls = ["open(", "fopen", "readFile", "writeFile", "appendFile", "File.", "file_get_contents", "file_put_contents", "unlink", "rmtree", "shutil.", "os.remove", "os.rename", "Path(", "fs."];
    static readonly string[] InlineEvaluators = ["eval(", "exec(", "Function(", "instance_eval", "class_eval", "module_eval", "create_function", "runInThisContext", "runInNewContext", "runInContext", "loadstring("];
    static readonly string[] InlineExecutionCalls = ["eval", "exec", "system", "popen", "spawn", "marshal", "pickle", "Marshal"];
}
