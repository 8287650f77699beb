using System.Text;

namespace Codon.Worker;

/// <summary>Rules Codon applies when classifying shell commands: commands that reach paths
/// outside the workspace, or run code that cannot be reviewed.</summary>
public static partial class CommandGuard
{
    /// <summary>A reason from the commands a `find ... -exec` clause runs.</summary>
    static string ExecutedCommands(List<string> words, string root, int depth)
    {
        // Only `find` carries `-exec` clauses here; any other program yields no reason.
        if (!string.Equals(Program(words[0]), "find", StringComparison.OrdinalIgnoreCase)) return null;

        for (var i = 1; i < words.Count; i++)
        {
            if (!ExecCommands.Contains(Normalize(words[i]), StringComparer.OrdinalIgnoreCase)) continue;

            var command = new List<string>();
            // The pre-increment skips the `-exec` word itself. The outer loop then resumes after
            // the terminator, so a second `-exec` clause in the same `find` is examined too.
            while (++i < words.Count)
            {
                // A `+` closes the clause only right after `{}`; anywhere else it is an ordinary
                // argument of the executed command. For example, `-exec grep -e + {} +` runs `grep
                // -e + {}`.
                if (ExecEnds(command, words[i])) break;
                command.Add(words[i]);
            }

            if (command.Count > 0)
            {
                // Each clause is judged as a full command one level deeper, and the first reason
                // found wins.
                var reason = Reason(string.Join(" ", command), root, depth + 1);
                if (reason != null) return reason;
            }
        }

        return null;
    }

    /// <summary>Whether a token closes the `-exec` clause: a terminating `;`, or a `+` ending it.</summary>
    static bool ExecEnds(List<string> command, string token) => Normalize(token) switch
    {
        ";" => true,
        "+" => command.Count > 0 && Normalize(command[^1]) == "{}",
        _ => false,
    };

    /// <summary>Splits a command into words, stripping introducing keywords, leading
    /// assignments, and wrapper programs with their options, so the program they run
    /// still reaches classification.</summary>
    static (List<string> words, string reason, List<string> wrappersUsed) Words(
        string segment, string root)
    {
        // Splitting with a null separator array splits on any whitespace. Quoted words containing
        // spaces therefore arrive in pieces.
        var words = segment.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).ToList();

        // Leading keywords are stripped repeatedly, so stacked introducers all fall away before
        // assignments are read.
        while (words.Count > 0 && Introducer(words[0]))
        {
            var function = string.Equals(Normalize(words[0]), "function", StringComparison.OrdinalIgnoreCase);
            words.RemoveAt(0);
            // `function name` leaves only the body, so the name is dropped along with the keyword.
            if (function && words.Count > 0) words.RemoveAt(0); // the function's name
        }

        var wrappersUsed = new List<string>();
        while (words.Count > 0 && IsAssignment(words[0])) wrappersUsed.Add(TakeAssignment(words));

        string reason = null;
        var loginShell = false;
        while (words.Count > 0 && Wrappers.Contains(Program(words[0]), StringComparer.OrdinalIgnoreCase))
        {
            var wrapper = Program(words[0]);
            var valueOptions = WrapperValueOptions.GetValueOrDefault(wrapper, []);
            var commandOptions = WrapperCommandOptions.GetValueOrDefault(wrapper, []);
            var remainingOperands = WrapperOperands.GetValueOrDefault(wrapper, 0);

            // `??=` keeps the first reason found, so later outside paths never replace it, even
            // though every word is still consumed.
            reason ??= Discarded(words[0], root);
            words.RemoveAt(0);

            while (words.Count > 0 && (IsAssignment(words[0]) || words[0].StartsWith('-') || remainingOperands > 0))
            {
                if (IsAssignment(words[0]))
                {
                    var assignment = TakeAssignment(words);
                    wrappersUsed.Add(assignment);
                    reason ??= Discarded(assignment, root);

                    continue;
                }

                // An operand that begins with `-` is read as an option instead and does not use up
                // the wrapper's operand count.
                if (remainingOperands > 0 && !words[0].StartsWith('-'))
                {
                    reason ??= Discarded(words[0], root);
                    words.RemoveAt(0);
                    remainingOperands--;

                    continue;
                }

                var option = words[0];
                words.RemoveAt(0);
                reason ??= Discarded(option, root);
                if (LoginWrappers.Contains(wrapper, StringComparer.OrdinalIgnoreCase) && option.StartsWith('-'))
                {
                    // `--` ends this wrapper's options. Leaving the inner loop lets the outer loop
                    // test whether the next word is itself another wrapper.
                    if (string.Equals(option, "--", StringComparison.Ordinal)) break;

                    var (beginsLogin, discarded) = ExecLogin(valueOptions, option, words, root);
                    loginShell |= beginsLogin;
                    reason ??= discarded;

                    continue;
                }

                // A wrapper option that introduces the command ends operand counting. Its attached
                // text is pushed back as the next word so it becomes the program; `-cls` for
                // option `-c` inserts `ls`.
                var withOperand = Option(commandOptions, option, StringComparison.OrdinalIgnoreCase);
                if (withOperand != null)
                {
                    remainingOperands = 0;
                    var operand = option[withOperand.Length..].TrimStart('=');
                    if (operand.Length > 0) words.Insert(0, operand);
                    continue;
                }

                // A value option swallows the next word as its value, which is still checked for
                // an outside path. A trailing value option with nothing after it consumes nothing.
                if (valueOptions.Contains(option, StringComparer.OrdinalIgnoreCase)
                    && words.Count > 0)
                {
                    reason ??= Discarded(words[0], root);
                    words.RemoveAt(0);
                }
            }
        }

        // A login shell is reported only when no earlier path reason was found, and only when a
        // shell program follows the wrappers.
        if (loginShell && words.Count > 0 && ShellPrograms.Contains(Program(words[0]), StringComparer.OrdinalIgnoreCase)
            && reason == null)
            reason = LoginReason(Program(words[0]));

        return (words, reason, wrappersUsed);
    }

    /// <summary>Whether a wrapper's short option cluster asks for a login shell, consuming
    /// the operand of a value option in it, and the reason that operand carries when it
    /// names a path outside the workspace.</summary>
    static (bool beginsLogin, string reason) ExecLogin(
        string[] valueOptions, string option, List<string> words, string root)
    {
        // Among long options, only `--login` begins a login shell, and none consumes a value here.
        if (option.StartsWith("--", StringComparison.Ordinal))
            return (string.Equals(option, "--login", StringComparison.OrdinalIgnoreCase), null);

        var beginsLogin = false;
        for (var position = 1; position < option.Length; position++)
        {
            // An `l` anywhere in the cluster before a value option asks for a login shell.
            beginsLogin |= option[position] == 'l';
            if (!ShortOption(valueOptions, option[position])) continue;

            var attached = option[(position + 1)..];
            // An attached or separate value that begins with `-` also counts as a login request.
            // Either way the value option ends the cluster.
            if (attached.Length > 0) return (beginsLogin || attached.StartsWith('-'), null);
            if (words.Count == 0) return (beginsLogin, null);

            var operand = words[0];
            words.RemoveAt(0);
            return (beginsLogin || operand.StartsWith('-'), Discarded(operand, root));
        }

        return (beginsLogin, null);
    }

    /// <summary>The first option that `token` is, or begins with an operand of, such as
    /// `--suffix=.orig` ahead of its operand.</summary>
    static string Option(string[] options, string token, StringComparison comparison)
        => options.FirstOrDefault(option =>
            string.Equals(token, option, comparison)
            || token.Length > option.Length
                && token.StartsWith(option, comparison)
                && (token[option.Length] == '=' || option.Length == 2));

    /// <summary>The reason a token names a deliberately discarded input path outside the
    /// workspace, naming the path rather than the wrapper that discarded it.</summary>
    static string Discarded(string token, string root) =>
        IsOutsideArgument(token, root) ? $"name the path `{Normalize(token)}`, which is outside the workspace" : null;

    /// <summary>A reason when a later pipe stage reads piped input as a script or receives
    /// it as arguments.</summary>
    static string PipedScript(string command, string root) =>
        PipeStages(command).Skip(1) is var readers
        && readers.SelectMany(StageCommands).Select(segment => PipedProgram(segment, root)).FirstOrDefault(r => r != null)
            is { } reason
            ? reason : null;

    /// <summary>A reason when one command reads its standard input as a script or receives it as arguments.</summary>
    static string PipedProgram(string segment, string root)
    {
        var (words, reason, _) = Words(segment, root);
        if (reason != null) return reason;
        if (words.Count == 0) return null;

        var program = Program(words[0]);
        var arguments = words.Skip(1).ToList();
        if (ReadsPipedScript(program, arguments))
            return $"pipe a script into `{program}`";

        var consumer = PipedArguments(segment, program, arguments);
        return consumer == null ? null : $"pass piped input as arguments to `{consumer}`";
    }

    /// <summary>A reason when piped input reaches `program` as arguments: `program` takes its
    /// operands as input data itself, or runs another command with operands the pipe supplies
    /// in place of the program text.</summary>
    static string PipedArguments(string segment, string program, List<string> arguments)
    {
        if (ArgumentConsumers.Contains(program, StringComparer.OrdinalIgnoreCase))
            return ConsumerProgram(program, arguments);

        // When the program is not itself a consumer, a consumer may still sit earlier in the
        // wrapper chain. In that case the program is reported as the target.
        var (chain, _) = WrapperChain(Regroup(PlainWords(WithoutRedirections(segment))));
        return ArgumentConsumers.Any(consumer => chain.Contains(consumer, StringComparer.OrdinalIgnoreCase))
            ? ConsumerProgram(program, [])
            : null;
    }

    /// <summary>The program piped input reaches through an argument consumer, unless it is
    /// one we know to be inert.</summary>
    static string ConsumerProgram(string program, List<string> arguments)
    {
        // The first non-option argument names the program the consumer runs, so `xargs rm` reports
        // `rm`. When the first argument is an option, the consumer itself is reported.
        var target = arguments.FirstOrDefault() is { } first && !first.StartsWith('-') ? Program(first) : program;
        return InertPrograms.Contains(target, StringComparer.OrdinalIgnoreCase) ? null : target;
    }

    /// <summary>The statements a pipe stage executes, entering any brace group or subshell.</summary>
    static IEnumerable<string> StageCommands(string stage)
    {
        var trimmed = stage.TrimStart();
        if (trimmed.Length == 0) return [];
        // A stage that opens a group yields every statement in the group. A stage that starts with
        // a group keyword yields all its segments with keywords stripped. Any other stage yields
        // only its first segment.
        return trimmed[0] is '(' or '{'
            ? Segments(GroupBody(trimmed)).Select(Strip)
            : GroupKeywords.Contains(Start(trimmed), StringComparer.OrdinalIgnoreCase)
                ? Segments(stage).Select(Strip)
                : Segments(stage).Take(1);
    }

    /// <summary>The statement segments of a pipe stage, with redirections and group prefixes left in place.</summary>
    static string[] Segments(string stage)
        => stage.Split(Separators, StringSplitOptions
                .RemoveEmptyEntries)
            .Select(segment => segment.Trim('{', '}', ' ', '\t'))
            .Where(segment => segment.Length > 0)
            .ToArray();

    /// <summary>A segment without the keywords and braces `for i; do cmd; done` prefixes.</summary>
    static string Strip(string segment)
    {
        var words = segment.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 0 && GroupKeywords.Contains(words[0], StringComparer.OrdinalIgnoreCase))
            words.RemoveAt(0);

        return string.Join(' ', words);
    }

    /// <summary>The first word of a pipe stage whose leading whitespace is already removed.</summary>
    static string Start(string stage) => stage.Split([' ', '\t'])[0];

    /// <summary>Text between the group that opens a pipe stage and its matching close, so a
    /// nested group's own closure does not end it early.</summary>
    static string GroupBody(string stage)
    {
        var close = stage[0] == '{' ? '}' : ')';
        var depth = 0;
        for (var i = 0; i < stage.Length; i++)
        {
            // Depth counting makes a nested group of the same kind close before the outer one. An
            // unmatched opener returns the whole stage unchanged.
            if (stage[i] == stage[0]) depth++;
            else if (stage[i] == close && --depth == 0)
                return stage.Substring(1, i - 1);
        }

        return stage;
    }

    /// <summary>Splits a command at pipe operators, keeping quoted pipes inside their words.</summary>
    static IEnumerable<string> PipeStages(string command)
    {
        var start = 0;
        var quote = '\0';
        for (var index = 0; index < command.Length; index++)
        {
            if (quote != '\0') quote = command[index] == quote ? '\0' : quote;
            else if (command[index] is '"' or '\'') quote = command[index];
            else if (command[index] == '|' && (index == 0 || command[index - 1] != '|')
                && (index + 1 == command.Length || command[index + 1] != '|'))
            {
                yield return command[start..index];
                start = index + 1;
            }
        }

        yield return command[start..];
    }

    /// <summary>The interpreter a program runs on, with any version suffix removed.</summary>
    static string Interpreter(string program)
    {
        var candidate = program;
        // Each trailing `.digits` is dropped in turn, so `name2.7` becomes `name2`. If that is
        // still unknown, characters in `VersionCharacters` are trimmed from the end, and null is
        // returned when even that is unknown.
        while (!KnownInterpreter(candidate))
        {
            var without = DropDotVersion(candidate);
            if (without != candidate) { candidate = without; continue; }

            var uncorrupted = candidate.TrimEnd(VersionCharacters);
            return KnownInterpreter(uncorrupted) ? uncorrupted : null;
        }

        return candidate;
    }

    /// <summary>Whether the name is an interpreter, or a program run on text whose files
    /// the classifier cannot otherwise see.</summary>
    static bool KnownInterpreter(string candidate)
        => Interpreters.ContainsKey(candidate)
           || InertSubcommands.ContainsKey(candidate)
           || OpaqueCodeOptions.ContainsKey(candidate)
           || ScriptRunners.Contains(candidate, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether an interpreter's command line runs the script the pipeline has just
    /// supplied, spelled with `-` in the position a script path would take.</summary>
    static bool RunsStdinOperand(string interpreter, List<string> operands, List<string> arguments)
        => (string.Equals(interpreter, "deno", StringComparison.OrdinalIgnoreCase)
            || string.Equals(interpreter, "go", StringComparison.OrdinalIgnoreCase))
           && operands.Count == 1
           && string.Equals(operands[0], "run", StringComparison.OrdinalIgnoreCase)
           && arguments.Contains("-");

    /// <summary>`name` with a trailing `.version` removed, when what follows is a version.</summary>
    static string DropDotVersion(string program)
    {
        var dot = program.LastIndexOf('.');
        // Requiring `dot > 0` keeps a name that starts with a dot. An empty suffix passes `All`,
        // so `name.` becomes `name`.
        return dot > 0 && program[(dot + 1)..].All(char.IsDigit) ? program[..dot] : program;
    }

    /// <summary>Where a word's program text begins: the first operand after its options.</summary>
    static string InlineCode(string program, List<string> arguments)
    {
        var interpreter = Interpreter(program);
        return interpreter != null && Interpreters.TryGetValue(interpreter, out var options)
            ? Code(options, interpreter, arguments)
            : null;
    }

    /// <summary>Where `program`'s executable program text begins, for a program whose
    /// options take program text.</summary>
    static string OpaqueCode(string program, List<string> arguments)
    {
        var interpreter = Interpreter(program);
        return interpreter != null && OpaqueCodeOptions.TryGetValue(interpreter, out var options)
            ? Code(options, interpreter, arguments)
            : null;
    }

    static string Code(string[] codeOptions, string interpreter, List<string> arguments)
    {
        var valueOptions = InterpreterValueOptions.GetValueOrDefault(interpreter, []);
        var multiValueOptions = InterpreterMultiValueOptions.GetValueOrDefault(interpreter, []);
        if (codeOptions.Length == 0) return ProgramArgument(arguments, valueOptions, multiValueOptions);

        for (var index = 0; index < arguments.Count; index++)
        {
            // Once `Operands` finds an operand ahead of this word, later options belong to
            // whatever that operand runs, so no program text is found.
            if (Operands(arguments[..index],valueOptions).Count > 0) return null;

            var clustered = Clustered(codeOptions, valueOptions, arguments[index]);
            // An empty tail after a clustered code option means the text is in the following
            // words, which `Rest` joins into one.
            if (clustered != null) return clustered.Length > 0 ? clustered : Rest(arguments, index + 1);

            var single = Option(codeOptions, arguments[index], StringComparison.Ordinal);
            if (single == null) continue;

            // Accepts both `-ecode` and `-e=code` as attached program text.
            var attached = arguments[index][single.Length..].TrimStart('=');
            return attached.Length > 0 ? attached : Rest(arguments, index + 1);
        }

        return null;
    }

    /// <summary>The program text of an interpreter that takes none as a code option: the first
    /// non-option word, unless an option naming a program file comes before it.</summary>
    static string ProgramArgument(List<string> arguments, string[] valueOptions, string[] multiValueOptions)
    {
        var index = 0;
        while (index < arguments.Count && arguments[index].StartsWith('-'))
        {
            // Program text read from a file leaves no inline text to examine.
            if (ProgramFileOption(arguments[index])) return null;
            // Skips the option together with its values, which `OptionValues` counts only when
            // they are present.
            index += 1 + OptionValues(valueOptions, multiValueOptions, arguments[index], index, arguments.Count);
        }

        return index < arguments.Count ? ProgramText(arguments, index).text : null;
    }

    /// <summary>The statement an interpreter reads at `index`, joined with following words
    /// while its quotes stay unbalanced: a statement spaced for the shell is one program text.</summary>
    static (string text, int next) ProgramText(List<string> arguments, int index)
    {
        var text = arguments[index];
        index++;
        // Rejoins a statement split by whitespace inside quotes. For example, `'{print` and `$1}'`
        // become `'{print $1}'`.
        while (Unbalanced(text) && index < arguments.Count)
        {
            text += " " + arguments[index];
            index++;
        }

        return (text, index);
    }

    /// <summary>A reason when a positional program reads a data operand that names a path
    /// outside the workspace.</summary>
    static string PositionalOutsideFile(
        string program, List<string> arguments, string root)
        => PositionalProgram(program) && Interpreter(program) is { } interpreter
           && PositionalDataArguments(
               arguments,
               InterpreterValueOptions.GetValueOrDefault(interpreter, []),
               InterpreterMultiValueOptions.GetValueOrDefault(interpreter, []),
               string.Equals(interpreter, "jq", StringComparison.OrdinalIgnoreCase)
                   ? JqFileReadOptions : [])
               .Any(argument => IsOutsideArgument(argument, root))
            ? $"run `{program}` on a path outside the workspace"
            : null;

    /// <summary>An interpreter's operands after its program text, which it reads as data;
    /// also the file each file-reading option names after its own first operand.</summary>
    static List<string> PositionalDataArguments(
        List<string> arguments, string[] valueOptions, string[] multiValueOptions, string[] fileReadOptions)
    {
        var index = 0;
        var programTextRead = false;
        var operands = new List<string>();
        while (index < arguments.Count)
        {
            var option = arguments[index];
            if (option.StartsWith('-'))
            {
                // A file-reading option takes a first operand and then a file. In `--opt name
                // path`, only `path` is added as data.
                if (fileReadOptions.Contains(option, StringComparer.Ordinal)
                    && index + 2 < arguments.Count)
                    operands.Add(arguments[index + 2]);

                index += 1 + OptionValues(valueOptions, multiValueOptions, option, index, arguments.Count);
            }
            else if (!programTextRead)
            {
                // The first non-option word is program text, which may span several words, and it
                // is never treated as data.
                index = ProgramText(arguments, index).next;
                programTextRead = true;
            }
            else
            {
                operands.Add(option);
                index++;
            }
        }

        return operands;
    }

    /// <summary>Arguments an interpreter option takes before program text.</summary>
    static int OptionValues(string[] valueOptions, string[] multiValueOptions, string option, int index, int count)
        => multiValueOptions.Contains(option, StringComparer.Ordinal) && index + 2 < count ? 2
            : valueOptions.Contains(option, StringComparer.Ordinal) && index + 1 < count ? 1 : 0;

    /// <summary>Whether an interpreter option names a file to read program text from.</summary>
    static bool ProgramFileOption(string token)
        => token is "-f" or "--file" or "--from-file"
           || token.StartsWith("--file=", StringComparison.Ordinal)
           || token.StartsWith("--from-file=", StringComparison.Ordinal);

    /// <summary>Whether an option naming a program file, with an operand other than `-`,
    /// comes before the first operand.</summary>
    static bool ProgramFileBeforeFirstOperand(
        List<string> arguments, string[] valueOptions, string[] multiValueOptions)
    {
        for (var index = 0; index < arguments.Count; index++)
        {
            if (!arguments[index].StartsWith('-')) return false;
            if (ProgramFileOption(arguments[index]))
                return index + 1 < arguments.Count && arguments[index + 1] != "-";

            // Skips the option's values here; the loop's own increment then moves past the option
            // itself.
            index += OptionValues(valueOptions, multiValueOptions, arguments[index], index, arguments.Count);
        }

        return false;
    }

    /// <summary>A short option with its program text attached, such as `-ne` of `grep`.</summary>
    static string Clustered(string[] codeOptions, string[] valueOptions, string token)
    {
        // A cluster needs `-`, an option letter and at least one more character, so long options
        // never match.
        if (token.Length < 3 || token[0] != '-' || token[1] == '-') return null;

        var codeAt = -1;
        for (var position = 1; position < token.Length; position++)
        {
            // A value option ends the scan, because the rest of the cluster is its value, not more
            // options.
            if (ShortOption(valueOptions, token[position])) break;
            if (ShortOption(codeOptions, token[position])) { codeAt = position; break; }
        }

        // In `-ne`, a code option `e` leaves an empty tail, meaning the code is the next word.
        return codeAt < 0 ? null : token[(codeAt + 1)..];
    }

    /// <summary>Whether `options` names `-{character}`.</summary>
    static bool ShortOption(string[] options, char character)
        => options.Any(option => option.Length == 2 && option[1] == character);

    /// <summary>The remaining arguments run together as one program text.</summary>
    static string Rest(List<string> arguments, int index)
        => index < arguments.Count ? string.Join(' ', arguments.Skip(index)) : null;

    /// <summary>A reason when an interpreter's code names something outside the workspace,
    /// does something that cannot be reviewed, or has a quoted literal that does.</summary>
    static string InlineReason(string program, string code, string root, int depth)
    {
        // The checks run in a fixed order and the first match is returned. Reordering changes
        // which reason the user sees.
        if (OutsideCode(program, code, root))
            return $"run `{program}` inline code that names a path outside the workspace";

        if (DecodesFilePath(code))
            return $"run `{program}` inline code that decodes a path passed to a file operation, which may reach outside the workspace";

        if (Signals(code))
            return $"run `{program}` inline code that can signal a host process";

        if (RunsChildProcess(code) || RunsBacktickCommand(program, code))
            return $"run `{program}` inline code that can run a shell command";

        if (CallsForeignFunction(code))
            return $"run `{program}` inline code that can call an unreviewed native function";

        if (ExecutesDynamicCode(code))
            return $"run `{program}` inline code that executes dynamic code, which cannot be reviewed";

        if (Networks(program, code))
            return $"run `{program}` inline code that opens a network connection";

        // Positional programs stop here, so their quoted literals are not judged as shell
        // commands.
        if (PositionalProgram(program))
            return RunsShellCommand(code) ? $"run `{program}` inline code that can run a shell command" : null;

        foreach (var literal in Quoted(code))
        {
            // A literal holding a substitution is judged as its own command elsewhere, so it is
            // not re-examined here.
            if (Substitution(literal)) continue;

            // Any other quoted literal may be a shell command the code runs, so it is judged as
            // one, one level deeper.
            var reason = Reason(literal, root, depth + 1);
            if (reason != null) return reason;
        }

        return null;
    }

    /// <summary>A reason when a command reads a heredoc body as a script. A program that is
    /// no interpreter runs the body as commands, which are judged as such; an interpreter
    /// runs it as program text.</summary>
    static string HeredocReason(
        (string head, string body, int start, int end) heredoc, string root, int depth, bool consumed)
    {
        var (words, reason, _) = Words(heredoc.head, root);
        if (reason != null) return reason;
        if (words.Count == 0) return null;

        var program = Program(words[0]);
        var arguments = WithoutRedirections(words[1..]);
        if (!ReadsPipedScript(program, arguments)) return null;

        // A program that is no interpreter runs the heredoc body as commands, so the body is
        // judged as a command and `consumed` is passed through.
        if (Interpreter(program) is not { } interpreter)
            return Reason(heredoc.body, root, depth + 1, consumed);

        // Known programs that are not in `Interpreters` run text that cannot be examined, so they
        // are always flagged.
        return Interpreters.ContainsKey(interpreter)
            ? InlineReason(program, heredoc.body, root, depth)
            : $"run `{program}` inline code that cannot be reviewed";
    }

    /// <summary>Whether a quoted literal is a substituted command, judged as itself.</summary>
    static bool Substitution(string literal)
        => literal.TrimStart().StartsWith("$(", StringComparison.Ordinal)
           || literal.TrimStart().StartsWith('`');

    /// <summary>A reason when an interpreter runs code naming a path outside the workspace.</summary>
    static string InlineScan(string command, string root, int depth)
    {
        var words = command.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).ToList();

        // Every word is tried as a program, so an interpreter after wrappers or options is still
        // found.
        for (var index = 0; index < words.Count; index++)
        {
            var program = Program(words[index]);
            var code = InlineCode(program, words.Skip(index + 1).ToList());
            if (code == null) continue;

            var reason = InlineReason(program, code, root, depth);
            if (reason != null) return reason;
        }

        return null;
    }

    /// <summary>The text between each quote mark and the next matching one.</summary>
    static IEnumerable<string> Quoted(string code)
    {
        for (var i = 0; i < code.Length; i++)
        {
            // Scanning resumes just after each opening quote, not after its closing quote. So `'a'
            // 'b'` yields `a`, ` ` and `b`.
            if (code[i] is not ('"' or '\'')) continue;

            var closing = code.IndexOf(code[i], i + 1);
            if (closing > i) yield return code[(i + 1)..closing];
        }
    }

    /// <summary>Whether program text names a path outside the workspace, apart from regular
    /// expression literals and the program's own syntax.</summary>
    static bool OutsideCode(string program, string code, string root)
        => Tokens(WithoutRegexLiterals(code))
            .Any(token => IsOutside(token, root) && !ProgramSyntax(program, token));

    /// <summary>Whether a program has its own syntax `token` may belong to.</summary>
    static bool ProgramSyntax(string program, string token)
        => PositionalProgram(program)
           && (token == "~" || token.StartsWith('$') || RegexLiteral(token));

    /// <summary>Whether `token` spells a regular expression literal, which a pattern
    /// operand of a shell utility reads as text rather than as a path.</summary>
    static bool RegexLiteral(string token)
        => token.Length >= 3 && token[0] == '/' && token[^1] == '/' && token[1..^1].IndexOf('/') < 0;

    /// <summary>Program text with every regular expression literal blanked out, so a `/` depth
    /// test cannot mistake one's interior for an absolute path.</summary>
    static string WithoutRegexLiterals(string code)
    {
        var characters = code.ToCharArray();
        for (var index = 0; index < code.Length; index++)
        {
            if (code[index] != '/' || !RegexPosition(code, index)) continue;

            var closed = false;
            // The search for the closing slash begins two characters on, so a literal holds at
            // least one character. An escaped slash never closes it.
            for (var end = index + 2; end < code.Length; end++)
            {
                if (code[end] != '/' || code[end - 1] == '\\') continue;

                for (var blank = index; blank <= end; blank++) characters[blank] = ' ';
                index = end;
                closed = true;
                break;
            }

            // An unclosed literal blanks only its opening slash, and the rest of the text is still
            // scanned.
            if (!closed) characters[index] = ' ';
        }

        return new string(characters);
    }

    /// <summary>Program text with adjacent quoted literals joined, so a path split across
    /// them by `+` is examined as a single word.</summary>
    static string JoinedLiterals(string code)
    {
        code = Unwrapped(code);
        var text = new StringBuilder(code.Length);
        for (var index = 0; index < code.Length; index++)
        {
            var end = LiteralEnd(code, index);
            if (end < 0) { text.Append(code[index]); continue; }

            var literal = code[(index + 1)..end];
            while (true)
            {
                var operatorAt = WhitespaceAfter(code, end + 1);
                if (operatorAt < 0) break;

                // Literals are joined whether or not a `+` separates them, so both `'/a' + 'b'`
                // and `'/a''b'` become `/ab`.
                var joinAt = code[operatorAt] == '+' ? WhitespaceAfter(code, operatorAt + 1) : operatorAt;
                var joined = joinAt < 0 ? -1 : LiteralEnd(code, joinAt);
                if (joined < 0) break;

                literal += code[(joinAt + 1)..joined];
                end = joined;
            }

            text.Append(literal);
            index = end;
        }

        return text.ToString();
    }

    /// <summary>Text with one pair of surrounding literal quotes removed when no same quote
    /// mark remains inside it, leaving joined literals separated by `+` alone.</summary>
    static string Unwrapped(string code)
        => code.Length >= 2 && code[0] is '"' or '\'' && code[^1] == code[0]
                                                     && code[1..^1].IndexOf(code[0]) < 0
            ? code[1..^1]
            : code;

    /// <summary>Index of the quote closing the unescaped literal starting at `index`, or -1.</summary>
    static int LiteralEnd(string code, int index)
    {
        if (index >= code.Length || code[index] is not ('"' or '\'')) return -1;

        for (var end = index + 1; end < code.Length; end++)
        {
            // A literal containing a backslash is left as it is and is not joined.
            if (code[end] == '\\') return -1;
            if (code[end] == code[index]) return end;
        }

        return -1;
    }

    /// <summary>Index of the next non-whitespace character from `index`, or -1.</summary>
    static int WhitespaceAfter(string code, int index)
    {
        while (index < code.Length && code[index] is '\t' or '\n' or '\r' or ' ') index++;
        return index < code.Length ? index : -1;
    }

    /// <summary>Whether `code[index]` opens a regular expression literal rather than dividing:
    /// at the start of a statement or after an operator, where no dividend can precede it.</summary>
    static bool RegexPosition(string code, int index)
    {
        for (var position = index - 1; position >= 0; position--)
        {
            var character = code[position];
            if (character is '\t' or ' ') continue;

            // After these characters no dividend can precede a slash, so the slash opens a
            // literal.
            return character is '\n' or '\r' or '!' or '&' or '(' or ',' or ':'
                or ';' or '=' or '?' or '{' or '|' or '~';
        }

        // A slash with only whitespace before it starts the text and opens a literal.
        return true;
    }

    /// <summary>Whether program text can signal a host process, which no other reason reaches
    /// because its quoted operand names only a signal and a process id.</summary>
    static bool Signals(string code) => Tokens(code).Any(IsSignal);
}
