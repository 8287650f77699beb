/*
 * Inspects the words of a planned shell command, and any inline code it carries, to answer yes/no
 * questions for the rest of CommandGuard. It asks whether code spawns processes, sends signals,
 * loads foreign functions, reaches the network or evaluates strings. It also asks whether a shell,
 * trap, `source`, stdin redirect or interpreter will run a file whose text is not in the command,
 * and whether a path argument or `>` target lands outside the workspace root. Arguments arrive as
 * words joined back with single spaces, so Group, Unbalanced and TakeAssignment re-join words a
 * quote left open. Normalize, Bare and Unescape strip quotes and escapes before names are
 * compared, ExecutorPayload sends nested command text back into Reason one depth deeper, and path
 * verdicts end in HostPaths.
 */
namespace Codon.Worker;

public static partial class CommandGuard
{
    private static bool IsSignal(string token)
    {
        // Leading backslashes are dropped so a word such as `\NAME`, which bypasses shell aliases,
        // is judged as NAME. A token counts when it equals a listed call or ends in `.CALL`, so a
        // qualified `x.CALL` also matches.
        var name = token.TrimStart('\\');
        return SignalCalls.Contains(name, StringComparer.OrdinalIgnoreCase) ||
               SignalCalls.Any(call => name.EndsWith("." + call, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Regex literals are removed first and adjacent string literals joined, so the split tokens
    /// are what the code calls rather than fragments of patterns or concatenated strings.
    /// </summary>
    private static bool RunsChildProcess(string code) =>
        Tokens(JoinedLiterals(WithoutRegexLiterals(code))).Any(IsProcess);

    /// <summary>
    /// Any backtick at all in code for a listed engine counts, with no attempt to tell a command
    /// substitution from a backtick inside a string.
    /// </summary>
    private static bool RunsBacktickCommand(string program, string code) =>
        BacktickEngines.Contains(program, StringComparer.OrdinalIgnoreCase) && code.Contains('`');

    private static bool IsProcess(string token)
    {
        // Module names are matched by suffix and case-sensitively, while plain calls and `.CALL`
        // suffixes ignore case, so a qualified module path still matches its module.
        var name = token.TrimStart('\\');
        return ProcessModules.Any(module => name.EndsWith(module, StringComparison.Ordinal)) ||
               ModuleToken(name, DynamicImportModules) ||
               ProcessCalls.Contains(name, StringComparer.OrdinalIgnoreCase) ||
               ProcessCallSuffixes.Any(call => name.EndsWith("." + call, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the same cleanup and tokenizing as RunsChildProcess, then tests each token against the
    /// foreign-function module list.
    /// </summary>
    private static bool CallsForeignFunction(string code) =>
        Tokens(JoinedLiterals(WithoutRegexLiterals(code))).Any(IsForeignFunction);

    private static bool IsForeignFunction(string token) =>
        ModuleToken(token.TrimStart('\\'), ForeignFunctionModules);

    /// <summary>
    /// A token matches a module when it ends with the module name or starts with `MODULE.`, so both
    /// a bare import and a member access such as `MODULE.func` count.
    /// </summary>
    private static bool ModuleToken(string name, string[] modules) =>
        modules.Any(module => name.EndsWith(module, StringComparison.Ordinal) || name.StartsWith(module + ".", StringComparison.Ordinal));

    private static bool Networks(string program, string code)
    {
        // Script engines get their own list of network calls; every other program is checked
        // against NetworkCalls.
        var calls = ScriptEngines.Contains(program, StringComparer.OrdinalIgnoreCase) ? ScriptNetworkCalls : NetworkCalls;
        // Regex literals are not stripped here, unlike in the process checks. Besides call tokens,
        // every quoted literal is normalized and handed to RemoteHost, and any literal naming a
        // remote host is enough.
        return Tokens(JoinedLiterals(code)).Any(token => NetworkToken(token, calls)) ||
               Quoted(code).Any(literal => RemoteHost(program, Normalize(literal)) is not null);
    }

    /// <summary>
    /// A call matches exactly, or as the head of a dotted member (`CALL.get`) or a slash path
    /// (`CALL/x`), all ignoring case.
    /// </summary>
    private static bool NetworkToken(string token, string[] calls) =>
        calls.Any(call => string.Equals(token, call, StringComparison.OrdinalIgnoreCase) ||
            token.StartsWith(call + ".", StringComparison.OrdinalIgnoreCase) ||
            token.StartsWith(call + "/", StringComparison.OrdinalIgnoreCase));

    // A program that decodes bytes and also opens a file is reading a file through a decoder.
    private static bool DecodesFilePath(string code) => ContainsAny(code, InlineDecoders) && ContainsAny(code, InlineFileCalls);

    // A program that evaluates a string is a program whose instructions the planner never wrote, whatever it reads or runs.
    private static bool ExecutesDynamicCode(string code) => ContainsAny(code, InlineEvaluators) ||
        (ContainsAny(code, InlineExecutionCalls) && ContainsAny(code, InlineDecoders));

    /// <summary>
    /// Plain ordinal substring search over the whole code, so a match inside a string literal or a
    /// comment still counts.
    /// </summary>
    private static bool ContainsAny(string code, string[] calls) => calls.Any(call => code.Contains(call, StringComparison.Ordinal));

    /// <summary>
    /// An interpreter whose entry in Interpreters lists no options takes its program as a
    /// positional word, which RunsScriptFile routes to ProgramFileBeforeFirstOperand.
    /// </summary>
    private static bool PositionalProgram(string program) =>
        Interpreter(program) is { } name && Interpreters.TryGetValue(name, out var options) && options.Length == 0;

    // A pipe into a command, or a `getline` read off one, programs that command with text read at run time.
    private static bool RunsShellCommand(string code) => PipesToCommand(code) || GetlineFromCommand(code);

    private static bool PipesToCommand(string code)
    {
        // Visits each `|` in turn and asks whether the text right after it begins a quoted command
        // or a `getline`.
        for (var pipe = code.IndexOf('|'); pipe >= 0; pipe = code.IndexOf('|', pipe + 1))
        {
            // The second character of `||` is skipped. The first one falls to QuotedCommand, which
            // rejects the following `|` and returns false.
            if (pipe > 0 && code[pipe - 1] == '|')
            {
                continue;
            }

            // Example: for `print x | "sort"`, the text after the pipe is ` "sort"`; QuotedCommand
            // skips the space and returns true at the quote.
            if (QuotedCommand(code.AsSpan(pipe + 1)) || ReadsGetline(code.AsSpan(pipe + 1)))
            {
                return true;
            }
        }

        return false;
    }

    private static bool GetlineFromCommand(string code)
    {
        // Checks every occurrence of `getline`, including ones inside longer words, and returns
        // true on the first followed by `< "..."` input.
        for (var getline = code.IndexOf("getline", StringComparison.Ordinal); getline >= 0; getline = code.IndexOf("getline", getline + 1, StringComparison.Ordinal))
        {
            if (CommandInput(code.AsSpan(getline + "getline".Length)))
            {
                return true;
            }
        }

        return false;
    }

    private static bool QuotedCommand(ReadOnlySpan<char> text)
    {
        // Tracks whether one `&` has been seen, so `|& "cmd"` still counts while a second `&` ends
        // the scan with false.
        var command = false;
        for (var i = 0; i < text.Length; i++)
        {
            switch (text[i])
            {
                // The first quote after only whitespace, backslashes and at most one `&` means a
                // quoted command follows.
                case '\'' or '"':
                    return true;
                case '\t' or ' ' or '\\':
                    break;
                case '&' when !command:
                    command = true;
                    break;
                default:
                    // Any other character means the pipe feeds something other than a quoted
                    // literal.
                    return false;
            }
        }

        return false;
    }

    private static bool ReadsGetline(ReadOnlySpan<char> text)
    {
        var i = 0;
        // Skips blanks and `&` characters. If the text runs out, the empty slice cannot start with
        // `getline`, so the result is false.
        while (i < text.Length && text[i] is '\t' or ' ' or '&')
        {
            i++;
        }

        return text[i..].StartsWith("getline", StringComparison.Ordinal);
    }

    private static bool CommandInput(ReadOnlySpan<char> text)
    {
        var i = 0;
        // Skips blanks and the characters VariableCharacter accepts, so `getline line < "cmd"`
        // passes over the variable name before looking for `<`.
        while (i < text.Length && (text[i] is '\t' or ' ' || VariableCharacter(text[i])))
        {
            i++;
        }

        // Requires a `<` followed by a quoted command. Reaching the end of the text, or any other
        // character, yields false.
        return i < text.Length && text[i] == '<' && QuotedCommand(text[(i + 1)..]);
    }

    private static string[] Tokens(string code)
    {
        // Empty pieces between adjacent delimiters are dropped, so every token has at least one
        // character.
        return code.Split(CodeDelimiters, StringSplitOptions.RemoveEmptyEntries);
    }

    // The words that name things rather than nothing: everything but a flag and the value a flag declares it consumes.
    private static List<string> Operands(List<string> arguments, string[] valueOptions) =>
        OperandIndices(arguments, valueOptions).Select(index => arguments[index]).ToList();

    private static List<int> OperandIndices(List<string> arguments, string[] valueOptions, StringComparer? comparer = null)
    {
        // Collects indices rather than words, so callers can exclude or look up the same positions
        // in the original list.
        var result = new List<int>();
        for (var i = 0; i < arguments.Count; i++)
        {
            // Any word beginning with `-` is a flag, including a lone `-`.
            if (arguments[i].StartsWith('-'))
            {
                // A value option consumes the next word only when one exists. Example:
                // `["-e","x","f"]` with `-e` listed gives `[2]`. Matching ignores case unless a
                // comparer is passed.
                if (valueOptions.Contains(arguments[i], comparer ?? StringComparer.OrdinalIgnoreCase) && i + 1 < arguments.Count)
                {
                    i++;
                }

                continue;
            }

            result.Add(i);
        }

        return result;
    }

    /// <summary>
    /// Reports true as soon as any path-bearing argument, after payloads are removed, resolves
    /// outside root.
    /// </summary>
    private static bool AnyOutsideArgument(string program, List<string> arguments, string root, bool consumed) =>
        PathArguments(program, arguments, consumed).Any(argument => IsOutsideArgument(argument, root));

    // The arguments that name a path, with whatever a program searches for or reads left out of them:
    // a pattern is the question `rg` is asking rather than a place, and `cat` reads its operands.
    private static IEnumerable<string> PathArguments(string program, List<string> arguments, bool consumed)
    {
        // Arguments are first regrouped into phrases so a quoted value split by spaces is one
        // entry. Payload indices refer to these phrases, not to the raw words.
        var phrases = Phrases(arguments);
        var payloads = PayloadArguments(program, phrases, consumed);
        return phrases.Where((_, index) => !payloads.Contains(index));
    }

    private static HashSet<int> PayloadArguments(string program, List<string> phrases, bool consumed)
    {
        if (TextPrograms.Contains(program, StringComparer.OrdinalIgnoreCase))
        {
            // For text programs, all operands are payload and exempt unless `consumed` is set;
            // then the set is empty and every phrase is checked as a path.
            return consumed ? [] : [.. OperandIndices(phrases, [])];
        }

        if (!SearchPrograms.Contains(program, StringComparer.OrdinalIgnoreCase))
        {
            return [];
        }

        var result = new HashSet<int>();
        // Only phrases before `--` are scanned for options. Slicing the prefix keeps its indices
        // equal to those in the full list.
        var end = phrases.IndexOf("--");
        var options = end < 0 ? phrases : phrases.Slice(0, end);
        for (var i = 0; i < options.Count; i++)
        {
            if (Option(SearchRegexpOptions, options[i], StringComparison.Ordinal) is { } option)
            {
                // When the word is exactly the regexp option and a word follows, the following
                // index is the pattern (and is skipped). Otherwise the option word carries its
                // pattern attached, so that index itself is payload.
                result.Add(options[i].Length == option.Length && i + 1 < options.Count ? ++i : i);
            }
        }

        // When a pattern option from SearchPatternOptions is present, no positional pattern is
        // taken, so only the regexp values collected so far are exempt.
        if (options.Any(argument => Option(SearchPatternOptions, argument, StringComparison.Ordinal) is not null))
        {
            return result;
        }

        // Operands before `--` use case-sensitive option matching, because search flags differ by
        // case. Every phrase after `--` is an operand too.
        var operands = OperandIndices(options, SearchValueOptions, StringComparer.Ordinal);
        if (end >= 0)
        {
            operands.AddRange(Enumerable.Range(end + 1, phrases.Count - end - 1));
        }

        // The first operand is taken as the pattern unless a recursive flag appears among the
        // options. Example: for `rg foo src`, phrases `["foo","src"]` give result `{0}`, so only
        // `src` is checked as a path.
        if (operands.Count > 0 && !RecursiveSearch(options))
        {
            result.Add(operands[0]);
        }

        return result;
    }

    private static bool RecursiveSearch(List<string> phrases) =>
        phrases.Any(argument => ShortOptionWord(argument, 'r') || ShortOptionWord(argument, 'R') ||
            string.Equals(argument, "--recursive", StringComparison.Ordinal) ||
            string.Equals(argument, "--dereference-recursive", StringComparison.Ordinal));

    private static (string? Text, bool Literal) Script(List<string> arguments)
    {
        // Walks leading flags of a shell invocation; the first non-flag word means a script file
        // or other operand, not inline code, so it returns nothing.
        for (var i = 0; i < arguments.Count; i++)
        {
            var argument = arguments[i];
            if (!argument.StartsWith('-'))
            {
                return (null, false);
            }

            if (ShortOptionWord(argument, 'c'))
            {
                // All words after `-c` are joined back into one string. Example:
                // `["-c","'echo","hi'"]` yields `("echo hi", true)`, since the text began with a
                // single quote.
                var rest = string.Join(' ', arguments.Skip(i + 1)).Trim();
                if (rest.Length == 0)
                {
                    return (null, false);
                }

                var literal = rest[0] == '\'';
                var text = rest.Trim('"', '\'');
                // Quotes are trimmed only at the ends; an empty result after trimming counts as no
                // script.
                return (text.Length == 0 ? null : text, literal);
            }

            // A shell option that takes a value skips that value, so it is not mistaken for the
            // first operand.
            if (ShellValueOptions.Contains(argument, StringComparer.OrdinalIgnoreCase) && i + 1 < arguments.Count)
            {
                i++;
            }
        }

        return (null, false);
    }

    // The command an executor hands to a shell is text the planner never wrote, so its parts are judged like anything
    // else the planner writes.
    private static string? ExecutorPayload(List<string> arguments, string root, int depth, bool consumed)
    {
        // Tries the joined text starting at every non-flag word. Example: `["-n","sh","-c","'rm
        // x'"]` is judged as `sh -c 'rm x'` and then as `rm x`, and the first reason found wins.
        for (var i = 0; i < arguments.Count; i++)
        {
            if (!arguments[i].StartsWith('-'))
            {
                var rest = string.Join(' ', arguments.Skip(i)).Trim();
                if (rest.Length != 0)
                {
                    var quoted = rest[0] == '\'';
                    var payload = rest.Trim('"', '\'');
                    if (payload.Length != 0)
                    {
                        // The quoted flag records whether the payload began with a single quote.
                        // Depth grows by one per nesting level so Reason can see how deep the
                        // recursion is.
                        var reason = Reason(payload, root, depth + 1, consumed, quoted);
                        if (reason is not null)
                        {
                            return reason;
                        }
                    }
                }
            }
        }

        return null;
    }

    // `-p`/`-l` reprint handlers rather than adding one, and a handler with no signal after it installs nothing.
    private static string? TrapHandler(List<string> arguments)
    {
        var i = 0;
        while (i < arguments.Count && arguments[i].StartsWith('-'))
        {
            var argument = arguments[i];
            // `--` ends option parsing and the handler is the next word.
            if (argument == "--")
            {
                i++;
                break;
            }

            // Any flag word containing `p` or `l`, alone or combined such as `-lp`, only prints,
            // so there is no handler to judge.
            if (argument.Contains('p') || argument.Contains('l'))
            {
                return null;
            }

            i++;
        }

        if (i >= arguments.Count)
        {
            return null;
        }

        var handler = arguments[i];
        i++;
        // A quoted handler split across words is re-joined. Example: `["'echo","hi'","EXIT"]`
        // gives `'echo hi'`, with quotes kept, and EXIT remains as the signal.
        while (Unbalanced(handler) && i < arguments.Count)
        {
            handler += " " + arguments[i];
            i++;
        }

        // `-` resets handlers rather than installing one, and a handler with nothing after it has
        // no signal.
        return string.Equals(handler, "-", StringComparison.Ordinal) || i >= arguments.Count ? null : handler;
    }

    private static bool ShellScriptFile(List<string> arguments)
    {
        // True when a shell gets a script operand, either the first non-flag word or any word
        // after `--`; flags alone, or `-c` input, fall through to false.
        for (var i = 0; i < arguments.Count; i++)
        {
            var argument = arguments[i];
            if (argument == "--")
            {
                return i < arguments.Count - 1;
            }

            if (!argument.StartsWith('-'))
            {
                return true;
            }

            if (ShellValueOptions.Contains(argument, StringComparer.OrdinalIgnoreCase) && i + 1 < arguments.Count)
            {
                i++;
            }
        }

        return false;
    }

    // `source FILE` reads and runs FILE in the current shell, so the existing file check applies to its target.
    private static string? SourcedFile(string program, List<string> arguments)
    {
        if (!string.Equals(program, "source", StringComparison.OrdinalIgnoreCase) && !string.Equals(program, ".", StringComparison.Ordinal))
        {
            return null;
        }

        var i = 0;
        // Redirection words are removed first so `source < x` does not take the redirect as the
        // sourced file.
        var words = WithoutRedirections(arguments);
        while (i < words.Count)
        {
            var argument = words[i];
            if (!argument.StartsWith('-'))
            {
                break;
            }

            if (argument == "--")
            {
                i++;
                if (i >= words.Count)
                {
                    return null;
                }

                return UnreviewedFileReason(program, words[i]);
            }

            // A value option skips both itself and its value; an unknown flag skips only itself.
            if (ShellValueOptions.Contains(argument, StringComparer.OrdinalIgnoreCase) && i + 1 < words.Count)
            {
                i += 2;
            }
            else
            {
                i++;
            }
        }

        return i >= words.Count ? null : UnreviewedFileReason(program, words[i]);
    }

    private static string? StdinScript(string firstWord, string program, List<string> arguments)
    {
        // A separate stdin redirect among the arguments is checked first. The interpreter's other
        // words are tested with redirections removed.
        var redirected = StdinRedirectFile(arguments);
        if (redirected is not null)
        {
            return ReadsPipedScript(program, WithoutRedirections(arguments)) ? UnreviewedFileReason(program, redirected) : null;
        }

        // Otherwise the first word may carry the redirect glued on, as in `python<run.py`. An
        // index of 0 means no program name precedes the `<`, so nothing is checked.
        var index = StdinRedirectIndex(firstWord);
        if (index <= 0)
        {
            return null;
        }

        var word = Program(firstWord[..index]);
        return ReadsPipedScript(word, WithoutRedirections(arguments)) ? UnreviewedFileReason(word, RedirectFile(firstWord, index)) : null;
    }

    private static string? StdinRedirectFile(List<string> arguments)
    {
        for (var i = 0; i < arguments.Count; i++)
        {
            var word = arguments[i];
            var descriptor = 0;
            // Leading digits are a file descriptor. Only descriptors made entirely of zeros, such
            // as `0<`, name stdin; `2<` is skipped.
            while (descriptor < word.Length && char.IsDigit(word[descriptor]))
            {
                descriptor++;
            }

            if (descriptor > 0 && word[..descriptor].Any(character => character != '0'))
            {
                continue;
            }

            var index = StdinRedirectIndex(word[descriptor..]);
            if (index < 0)
            {
                continue;
            }

            // Example: `0<in.sh` has descriptor length 1 and index 0, so RedirectFile returns
            // `in.sh`. A bare `<` takes the next word instead, unless that word is itself a
            // redirection.
            var file = RedirectFile(word, descriptor + index);
            if (file.Length == 0)
            {
                if (i + 1 >= arguments.Count || Redirection(arguments[i + 1]))
                {
                    continue;
                }

                file = arguments[++i];
            }

            if (file.Length > 0 && !Redirection(file))
            {
                return file;
            }
        }

        return null;
    }

    // A single `<` outside quotes; `<<` and `<<<` are not a stdin file.
    private static int StdinRedirectIndex(string word)
    {
        var quote = '\0';
        for (var i = 0; i < word.Length; i++)
        {
            var character = word[i];
            if (quote != '\0')
            {
                if (character == quote)
                {
                    quote = '\0';
                }

                continue;
            }

            if (character is '"' or '\'')
            {
                quote = character;
                continue;
            }

            // A `<` touching another `<` on either side belongs to a here-document or here-string
            // and is not reported. Characters inside quotes are skipped.
            if (character == '<' && (i == 0 || word[i - 1] != '<') && (i + 1 == word.Length || word[i + 1] != '<'))
            {
                return i;
            }
        }

        return -1;
    }

    private static string RedirectFile(string word, int index)
    {
        var file = word[(index + 1)..];
        // A leading `>` after the `<` is dropped, so `<>file` names `file`. A lone `>` is returned
        // unchanged.
        return file.Length > 1 && file[0] == '>' ? file[1..] : file;
    }

    /// <summary>
    /// Builds the reason text shown for a file run through a redirect, `source`, or stdin.
    /// </summary>
    private static string UnreviewedFileReason(string program, string file) =>
        $"run `{Normalize(file)}`, a file whose contents are not reviewed with `{program}`";

    private static bool RunsScriptFile(string program, List<string> arguments)
    {
        var interpreter = Interpreter(program);
        // An interpreter given inline code is judged elsewhere, so a script file is not also
        // reported here.
        if (interpreter is null || InlineCode(program, arguments) is not null)
        {
            return false;
        }

        var valueOptions = InterpreterValueOptions.GetValueOrDefault(interpreter, []);
        var eval = InterpreterMultiValueOptions.GetValueOrDefault(interpreter, []);
        // Redirections are dropped so a redirect target is never counted as the script operand.
        arguments = WithoutRedirections(arguments);
        if (PositionalProgram(program))
        {
            return ProgramFileBeforeFirstOperand(arguments, valueOptions, eval);
        }

        if (interpreter is "python" or "python2" or "python3" or "pypy")
        {
            return PythonScriptFile(arguments, valueOptions);
        }

        // For the remaining interpreters, any operand after value options means a file is run,
        // unless the interpreter has inert subcommands listed.
        var operands = Operands(arguments, valueOptions);
        if (operands.Count == 0)
        {
            return false;
        }

        // These run a file only as an operand of a subcommand that is not inert.
        if (!InertSubcommands.TryGetValue(interpreter, out var inert))
        {
            return true;
        }

        // The first operand is treated as a subcommand; a listed inert one runs nothing.
        var subcommand = Bare(operands[0]);
        return !inert.Contains(subcommand, StringComparer.OrdinalIgnoreCase) &&
            // `deno run` with no file after it names nothing to run.
               (interpreter != "deno" || subcommand != "run" || operands.Count > 1);
    }

    // `python` with no operands runs stdin, which is how `python << 'PY'` delivers a script whose body follows the
    // redirection. A flag that is read literally (`-m`) names nothing to review, one that takes a value may have consumed it.
    private static bool PythonScriptFile(List<string> arguments, string[] valueOptions)
    {
        for (var i = 0; i < arguments.Count; i++)
        {
            var argument = arguments[i];
            // A module flag ends the scan with false even if a file-like word follows, since the
            // module name is not a workspace file.
            if (argument is "-m" or "--module")
            {
                return false;
            }

            if (!argument.StartsWith('-'))
            {
                // The first non-flag word is the script file. If only flags appear, Python reads
                // stdin, handled by StdinScript instead.
                return true;
            }

            if (valueOptions.Contains(argument, StringComparer.Ordinal) && i + 1 < arguments.Count)
            {
                i++;
            }
        }

        return false;
    }

    // A word with a directory part names a file to run; a bare word is a command.
    private static bool RunsWorkspaceFile(string word)
    {
        var normalized = Normalize(word);
        // Checked after quote and escape removal, so `'./run.sh'` counts while a flag or a bare
        // `make` does not.
        return !normalized.StartsWith('-') && (normalized.Contains('/') || normalized.Contains('\\'));
    }

    private static bool ReadsStdin(List<string> arguments) => arguments.Any(argument => ShortOptionWord(argument, 's'));

    private static string? Redirects(string command, string root)
    {
        // Quote positions are computed once so a `>` inside a string is ignored.
        var quoted = QuotedPositions(command);
        var search = 0;
        while (search < command.Length)
        {
            var index = command.IndexOf('>', search);
            if (index < 0)
            {
                return null;
            }

            if (quoted[index])
            {
                search = index + 1;
                continue;
            }

            var start = index + 1;
            // Skips the operator tail of `>>`, `>|` or `>&`, then blanks, to reach the target
            // word.
            while (start < command.Length && (command[start] == '>' || command[start] == '|' || command[start] == '&'))
            {
                start++;
            }

            while (start < command.Length && char.IsWhiteSpace(command[start]))
            {
                start++;
            }

            var end = start;
            // The target ends at whitespace, another `>`, or a command separator. Example: `echo
            // hi >> ../x; ls` yields `../x`.
            while (end < command.Length && !char.IsWhiteSpace(command[end]) && command[end] != '>' && !Separators.Contains(command[end]))
            {
                end++;
            }

            var target = Normalize(command[start..end]);
            if (target.Length > 0 && IsOutside(target, root))
            {
                return "write to `" + target + "`, which is outside the workspace";
            }

            // The search resumes after the target, or one past the `>` when the target was empty,
            // so the loop always advances.
            search = end > index ? end : index + 1;
        }

        return null;
    }

    private static bool Introducer(string word)
    {
        var name = Normalize(word);
        // True for words that introduce another command or open a group, compared after quotes and
        // escapes are removed.
        return CommandIntroducers.Contains(name, StringComparer.OrdinalIgnoreCase) || GroupKeywords.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsAssignment(string word)
    {
        // An `=` at position 0 or absent means no name, so `=x` is not an assignment.
        if (word.IndexOf('=') <= 0)
        {
            return false;
        }

        var name = AssignmentName(word);
        // The name must start with a letter and contain only letters, digits or underscores.
        // Example: `PATH+=x` gives the name `PATH` because AssignmentName trims the `+`.
        return name.Length > 0 && char.IsLetter(name[0]) && name.All(character => char.IsLetterOrDigit(character) || character == '_');
    }

    private static string AssignmentName(string word) => Bare(word[..word.IndexOf('=')]).TrimEnd('+');

    /// <summary>
    /// Removes the assignment from the front of the caller's list. Example: `["A='x","y'","cmd"]`
    /// returns `A='x y'` and leaves `["cmd"]`.
    /// </summary>
    private static string TakeAssignment(List<string> words)
    {
        var word = words[0];
        words.RemoveAt(0);
        while (words.Count > 0 && Unbalanced(word))
        {
            word += " " + words[0];
            words.RemoveAt(0);
        }

        return word;
    }

    // A quoted argument is one argument, so its remaining terms stay together.
    private static List<string> Phrases(List<string> words) => Group(words, true);

    private static List<string> Regroup(List<string> words) => Group(words, false);

    /// <summary>
    /// Joins each word with following words while its quote stays open.
    /// </summary>
    private static List<string> Group(List<string> words, bool expandUnbalanced)
    {
        var result = new List<string>(words.Count);
        for (var i = 0; i < words.Count; i++)
        {
            var first = i;
            var word = words[i];
            while (Unbalanced(word) && i + 1 < words.Count)
            {
                word += " " + words[++i];
            }

            // When Phrases reaches the end with the quote still open, it keeps the original words
            // separately instead of one broken phrase; Regroup keeps the joined text.
            if (expandUnbalanced && Unbalanced(word))
            {
                result.AddRange(words[first..(i + 1)]);
                continue;
            }

            result.Add(word);
        }

        return result;
    }

    // A word whose quote is still open at its end. Inside single quotes a backslash is literal.
    private static bool Unbalanced(string token)
    {
        var quote = '\0';
        var literal = false;
        var dollar = false;
        for (var i = 0; i < token.Length; i++)
        {
            // A backslash skips the next character except inside plain single quotes. Example:
            // `'it\'s'` stays open after the final `'`, while `$'it\'s'` is closed.
            if (token[i] == '\\' && (quote != '\'' || literal))
            {
                // An escaped character is literal.
                i++;
                dollar = false;
                continue;
            }

            if (token[i] == quote)
            {
                quote = '\0';
                literal = false;
                dollar = false;
            }
            else if (quote == '\0' && token[i] is '"' or '\'')
            {
                quote = token[i];
                // A `$'...'` word is ANSI-C quoting, whose backslash escapes are live while the `'` still ends the string.
                literal = token[i] == '\'' && dollar;
                dollar = false;
            }
            else
            {
                // Remembers an unquoted `$` only until the next character, so the `$` must
                // directly precede the opening quote to mark ANSI-C quoting.
                dollar = quote == '\0' && token[i] == '$';
            }
        }

        return quote != '\0';
    }

    // An odd count of trailing backslashes means the last one escapes the whitespace after the word.
    private static bool EscapesWhitespace(string word)
    {
        var trailing = 0;
        // Example: a word ending in three backslashes has an odd count, so it escapes the
        // following space; two backslashes are one literal backslash.
        while (trailing < word.Length && word[word.Length - 1 - trailing] == '\\')
        {
            trailing++;
        }

        return trailing % 2 == 1;
    }

    /// <summary>
    /// Example: `"/usr/bin/python3"` with its quotes becomes `python3`.
    /// </summary>
    private static string Program(string word) => System.IO.Path.GetFileName(Bare(word));
    /// <summary>
    /// Bare removes every quote character anywhere in the word, while Normalize trims quotes only
    /// from its ends; both then unescape.
    /// </summary>
    private static string Bare(string token) => Unescape(Unquoted(token));
    private static string Unquoted(string token) => token.Replace("\"", string.Empty).Replace("'", string.Empty);
    private static string Normalize(string token) => Unescape(token.Trim('"', '\''));

    private static string Unescape(string value)
    {
        // Passes repeat until nothing changes, so layered escaping collapses. Example: a double
        // backslash before `x41` becomes `\x41` on the first pass and a single character on the
        // second.
        while (value.Contains('\\'))
        {
            var next = UnescapeOnce(value);
            if (next == value)
            {
                return value;
            }

            value = next;
        }

        return value;
    }

    private static string UnescapeOnce(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // A trailing lone backslash is kept as is.
            if (value[i] != '\\' || i + 1 == value.Length)
            {
                builder.Append(value[i]);
                continue;
            }

            // Up to three octal digits become their character. A zero code is not produced; the
            // escaped character is then kept literally, so a backslash before `0` yields `0`.
            var digits = OctalDigits(value.AsSpan(i + 1));
            if (digits > 0)
            {
                var ascii = Convert.ToInt32(value.Substring(i + 1, digits), 8);
                if (ascii > 0)
                {
                    builder.Append((char)ascii);
                    i += digits;
                    continue;
                }
            }

            var marker = value[i + 1];
            // `\x` or `\X` with up to two hex digits becomes that character, again only when the
            // code is nonzero.
            var digitsStart = marker is 'X' or 'x' ? HexDigits(value.AsSpan(i + 2)) : 0;
            if (digitsStart > 0)
            {
                var ascii = Convert.ToInt32(value.Substring(i + 2, digitsStart), 16);
                if (ascii > 0)
                {
                    builder.Append((char)ascii);
                    i += 1 + digitsStart;
                    continue;
                }
            }

            // Any other escape drops the backslash and keeps the next character, so a backslash
            // before `n` becomes `n`, not a newline.
            builder.Append(value[i + 1]);
            i++;
        }

        return builder.ToString();
    }

    private static int OctalDigits(ReadOnlySpan<char> value)
    {
        var count = 0;
        while (count < 3 && count < value.Length && value[count] is >= '0' and <= '7')
        {
            count++;
        }

        return count;
    }

    private static int HexDigits(ReadOnlySpan<char> value)
    {
        var count = 0;
        while (count < 2 && count < value.Length && Uri.IsHexDigit(value[count]))
        {
            count++;
        }

        return count;
    }

    private static bool IsOutsideArgument(string argument, string root)
    {
        // Text after the last `<` in an argument is checked as a read path, covering redirects
        // glued into a word.
        var read = argument.LastIndexOf('<');
        if (read >= 0 && IsOutside(argument[(read + 1)..], root))
        {
            return true;
        }

        var normalized = Normalize(argument);
        if (!normalized.StartsWith('-'))
        {
            return IsOutside(argument, root);
        }

        // For flags, an expansion inside the word counts as outside, because its value is unknown.
        if (ExpandsMidWord(argument))
        {
            return true;
        }

        // A value after `=` is checked, as in `--out=../x`.
        var value = normalized.IndexOf('=');
        if (value >= 0 && IsOutside(normalized[(value + 1)..], root))
        {
            return true;
        }

        // A short flag with a path glued on, such as `-I../inc`, is checked from the first `/`,
        // `~` or `.` after position 0. Long `--` options rely only on their `=` value.
        var path = normalized.IndexOfAny(['/', '~', '.']);
        return path > 0 && (value < 0 || path < value) &&
            !normalized.StartsWith("--", StringComparison.Ordinal) && IsOutside(normalized[path..], root);
    }

    private static bool IsOutside(string token, string root)
    {
        var normalized = Normalize(token);
        // Empty words and flags never count as outside here.
        if (normalized.Length == 0 || normalized.StartsWith('-'))
        {
            return false;
        }

        return ExpandsMidWord(token) || BraceExpandsOutside(normalized, root) || OutsidePath(normalized, root);
    }

    private static bool OutsidePath(string value, string root) =>
        FileReferenceTargets(value).Any(target => ReachesOutside(target, root));

    private static string[] FileReferenceTargets(string value)
    {
        var unquoted = Unquoted(value);
        var marker = unquoted.IndexOf('@');
        // An `@` at the start or right after `=` marks a file reference. Example: `data=@../a,b`
        // checks `../a` and `b`, while `user@host` is checked whole.
        return marker < 0 || marker != 0 && unquoted[marker - 1] != '='
            ? [value]
            : Normalize(unquoted[(marker + 1)..]).Split(',');
    }

    private static bool ReachesOutside(string value, string root)
    {
        // A home-relative path or any expansion is treated as outside, since its target is
        // unknown.
        if (value.StartsWith('~') || Expands(value))
        {
            return true;
        }

        var local = LocalFileUri(value);
        if (local is not null)
        {
            // A local file URI is checked by its path. A NUL character in that path counts as
            // outside.
            return local.Contains('\0') || ReachesOutside(local, root);
        }

        // A drive-letter prefix such as `C:` counts as rooted even where the runtime would not
        // treat it so. A relative path is combined with root before HostPaths resolves it and
        // tests whether it stays within root.
        var rooted = System.IO.Path.IsPathRooted(value) || (value.Length > 1 && char.IsLetter(value[0]) && value[1] == ':');
        return !HostPaths.IsWithin(root, HostPaths.Real(rooted ? value : System.IO.Path.Combine(root, value)));
    }
}
