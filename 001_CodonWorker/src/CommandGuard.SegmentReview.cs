/*
 * Reviews one shell command segment and returns a human-readable reason when it would do something
 * that should not run unreviewed, or null when nothing is found. Review tokenizes the segment with
 * Words, checks variable assignments, then tries a fixed sequence of program checks where the
 * first match wins. Nested script text, such as a shell `-c` argument or a trap handler, goes back
 * through Reason one level deeper. PlainArgument decides whether a position inside an open quote
 * is plain data or shell code. The git and deletion helpers detect operations that discard work or
 * reach outside the workspace.
 */
namespace Codon.Worker;

public static partial class CommandGuard
{
    /// <summary>
    /// Walks the leading tokens and returns every wrapper program found plus the options those
    /// wrappers took. Assignments and introducers are skipped, and the walk stops at the first
    /// token that is neither a wrapper nor a stray option following one.
    /// </summary>
    static (List<string> Programs, List<string> Consumed) WrapperChain(List<string> tokens)
    {
        var programs = new List<string>();
        var consumed = new List<string>();
        // Becomes true once a wrapper has taken a positional operand; after that, a leftover dash
        // token ends the chain instead of being recorded.
        var operand = false;
        var i = 0;
        while (i < tokens.Count)
        {
            var token = tokens[i++];

            if (IsAssignment(token) || Array.Exists(CommandIntroducers, value => string.Equals(value, Normalize(token), StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (!Array.Exists(Wrappers, program => string.Equals(program, Program(token), StringComparison.OrdinalIgnoreCase)))
            {
                // A dash token that is not a wrapper, such as a command option that stopped the
                // inner loop, counts as consumed by the chain, but only once a wrapper has been
                // seen and no operand has been taken.
                if (!operand && programs.Count > 0 && token.StartsWith('-'))
                {
                    consumed.Add(token);
                    continue;
                }

                break;
            }

            var program = Program(token);
            var valueOptions = WrapperValueOptions.GetValueOrDefault(program, []);
            var commandOptions = WrapperCommandOptions.GetValueOrDefault(program, []);
            // Programs missing from WrapperOperands get 0, so their inner loop only takes option
            // tokens.
            var operands = WrapperOperands.GetValueOrDefault(program);
            programs.Add(program);

            // Keeps taking tokens while the wrapper still owes positional operands, or while the
            // next token is an option not listed as one that starts the wrapped command.
            while (i < tokens.Count && (operands > 0 || (tokens[i].StartsWith('-') && Option(commandOptions, tokens[i], StringComparison.OrdinalIgnoreCase) is null)))
            {
                var option = tokens[i++];

                if (!option.StartsWith('-'))
                {
                    operands--;
                    operand = true;
                    continue;
                }

                consumed.Add(option);

                // A value option also swallows the following token, which is not recorded. For
                // example, `-n 5` adds only `-n` to consumed. The bound check stops this at the
                // end of the list.
                if (Array.Exists(valueOptions, value => string.Equals(value, option, StringComparison.OrdinalIgnoreCase)) && i < tokens.Count)
                {
                    i++;
                }
            }
        }

        return (programs, consumed);
    }

    /// <summary>
    /// Splits on spaces and tabs only and drops tokens made purely of quote characters, so `bash -c
    /// ""` yields just `bash` and `-c`.
    /// </summary>
    static List<string> PlainWords(string before)
        => before.Split([ ' ', '\t' ], StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Trim('"', '\'').Length > 0)
            .ToList();

    /// <summary>
    /// For `find`, everything up to and including the first ExecCommands token is dropped, so later
    /// checks see the command that runs per match rather than `find` itself.
    /// </summary>
    static List<string> Leading(string before, string root)
    {
        var words = PlainWords(before);
        var tokens = words.Count > 0 ? Words(string.Join(' ', words), root).words : [];
        var looped = tokens.FindIndex(token => Array.Exists(ExecCommands, value => string.Equals(value, token, StringComparison.OrdinalIgnoreCase)));

        return looped >= 0 && string.Equals(Program(tokens[0]), "find", StringComparison.OrdinalIgnoreCase) ? tokens.Skip(looped + 1).ToList() : tokens;
    }

    /// <summary>
    /// Returns true only when index falls inside an unclosed quote whose text is an ordinary
    /// argument of the preceding command. It returns false outside quotes, for a quote at position
    /// 0, and whenever the quoted text could run as code.
    /// </summary>
    static bool PlainArgument(string command, int index, string root, bool literal)
    {
        var opening = EnclosingQuote(command, index);

        if (opening > 0)
        {
            // Takes the text of the current segment before the quote, using the masked command so
            // that separators inside earlier quotes do not split it.
            var before = Masked(command)[..opening].Split(Separators, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";

            // A double quote glued to a command separator or to a word that runs inline code is
            // treated as code.
            if (command[opening] == '"' && !char.IsWhiteSpace(command[opening - 1]) && (CommandSeparator(command, opening - 1) || RunsInline(PlainWords(before))))
            {
                return false;
            }

            var (segment, _, _) = Words($"{before} {'\u0001'}", root);

            if (segment.Count == 0)
            {
                return true;
            }

            if (segment[0] == "\u0001")
            {
                return false;
            }

            if (Leading(before, root) is { Count: > 0 } leading)
            {
                // Under literal, only the shell checks apply. Otherwise interpreter inline-code
                // options also make the quoted text code.
                return !(literal ? RunsShell(leading, "", literal: true) : RunsScript(leading, "", literal: false));
            }
        }

        return false;
    }

    /// <summary>
    /// `(` counts as a separator only at the start of a segment, so a parenthesis inside a word
    /// does not.
    /// </summary>
    static bool CommandSeparator(string command, int index) => command[index] is '\n' or '\r' or '&' or ';' or '|' || (command[index] == '(' && AtSegmentStart(command, index));

    /// <summary>
    /// True when the first word is an executing wrapper, a shell given a `-c`-style option
    /// anywhere, or an interpreter given any of its inline-code options.
    /// </summary>
    static bool RunsInline(List<string> words) => words.Count > 0 &&
        (Array.Exists(ExecutingWrappers, value => string.Equals(value, Program(words[0]), StringComparison.OrdinalIgnoreCase)) ||
         (Array.Exists(ShellPrograms, value => string.Equals(value, Program(words[0]), StringComparison.OrdinalIgnoreCase)) && words.Skip(1).Any(token => ShellScript(Normalize(token)))) ||
         (Interpreter(Program(words[0])) is { } interpreter &&
          words.Skip(1).Any(token => Option(Interpreters.GetValueOrDefault(interpreter, []), Normalize(token), StringComparison.Ordinal) is not null)));

    /// <summary>
    /// Scans up to index and returns the position of the quote still open there, or -1 if every
    /// quote has closed. For example, with `echo "a b` and index 8, the result is 5.
    /// </summary>
    static int EnclosingQuote(string command, int index)
    {
        char? quote = null;
        var opening = -1;

        for (var i = 0; i < index; i++)
        {
            // A backslash skips the next character except inside single quotes, where it is
            // literal.
            if (command[i] == '\\' && quote != '\'')
            {
                i++;
            }
            else if (quote is null && (command[i] == '"' || command[i] == '\''))
            {
                quote = command[i];
                opening = i;
            }
            else if (command[i] == quote)
            {
                quote = null;
            }
        }

        return quote is null ? -1 : opening;
    }

    /// <summary>
    /// The shell checks run first. For an interpreter, partial must itself be an inline-code
    /// option, or leading must end in one with no operand before it.
    /// </summary>
    static bool RunsScript(List<string> leading, string partial, bool literal)
    {
        if (RunsShell(leading, partial, literal))
        {
            return true;
        }

        var normalized = Normalize(partial);

        return Interpreter(Program(leading[0])) is { } interpreter && (Option(Interpreters.GetValueOrDefault(interpreter, []), normalized, StringComparison.Ordinal) is not null ||
            (InlineArgument(leading, InterpreterValueOptions.GetValueOrDefault(interpreter, [])) && Option(Interpreters.GetValueOrDefault(interpreter, []), Normalize(leading[^1]), StringComparison.Ordinal) is not null));
    }

    /// <summary>
    /// Holds for a shell when partial is a `-c` cluster, or leading ends in one with only options
    /// between (not counted when partial is non-empty and literal), or the command uses a
    /// here-string.
    /// </summary>
    static bool RunsShell(List<string> leading, string partial, bool literal) => Array.Exists(ShellPrograms, value => string.Equals(value, Program(leading[0]), StringComparison.OrdinalIgnoreCase)) &&
        (ShellScript(Normalize(partial)) || (InlineArgument(leading, ShellValueOptions) && (Normalize(partial).Length == 0 || literal != true) && ShellScript(Normalize(leading[^1]))) || HereString(leading, partial));

    /// <summary>
    /// Needs at least the program and one more token. Every token between them must be an option or
    /// option value, because an operand there would be the script and the last token would never be
    /// read as inline code.
    /// </summary>
    static bool InlineArgument(List<string> leading, string[] valueOptions) => leading.Count > 1 && Operands(leading.Skip(1).SkipLast(1).ToList(), valueOptions).Count == 0;

    /// <summary>
    /// A trailing `&lt;&lt;&lt;` (in leading or partial) feeds the shell its script from the
    /// string, provided the other arguments hold no operand and no `-c` cluster, which the other
    /// branch handles.
    /// </summary>
    static bool HereString(List<string> leading, string partial)
    {
        var inline = leading.Skip(1).Where(token => !HereOperator(token)).ToList();

        return (HereOperator(leading[^1]) || HereOperator(Normalize(partial))) && Operands(inline, ShellValueOptions).Count == 0 && !inline.Exists(ShellScript);
    }

    /// <summary>
    /// Leading digits are a file descriptor prefix, so `0&lt;&lt;&lt;` also counts.
    /// </summary>
    static bool HereOperator(string token) => token.TrimStart("0123456789".ToCharArray()).StartsWith("<<<", StringComparison.Ordinal);

    /// <summary>
    /// Any single-dash cluster containing `c`, such as `-ec`, counts; `--command` does not.
    /// </summary>
    static bool ShellScript(string option) => ShortOptionWord(option, 'c');

    /// <summary>
    /// Reads only the leading options. It returns false at the first non-dash token, skips the
    /// value of each shell value option, and returns true as soon as a login option appears. For
    /// example, `-e -l` is true, while `script -l` is false.
    /// </summary>
    static bool LoginShell(List<string> arguments)
    {
        for (var i = 0; i < arguments.Count; i++)
        {
            var token = Normalize(arguments[i]);

            if (!token.StartsWith('-'))
            {
                return false;
            }

            if (LoginOption(token))
            {
                return true;
            }

            if (Array.Exists(ShellValueOptions, option => string.Equals(option, token, StringComparison.OrdinalIgnoreCase)))
            {
                i++;
            }
        }

        return false;
    }

    static bool LoginOption(string token) => string.Equals(token, "--login", StringComparison.OrdinalIgnoreCase) || ShortOptionWord(token, 'l');

    static string LoginReason(string program) => $"run a login shell with `{program}`, which sources the user's profile";

    /// <summary>
    /// `-` alone fails the length test, and double-dash long options never match.
    /// </summary>
    static bool ShortOptionWord(string token, char character) => token.Length > 1 && token[0] == '-' && !token.StartsWith("--", StringComparison.Ordinal) && token.Contains(character);

    static bool ForceOption(string token) => string.Equals(token, "--force", StringComparison.OrdinalIgnoreCase) || ShortOptionWord(token, 'f');

    /// <summary>
    /// Checks run in a fixed order and the first reason found is returned. Assignment checks come
    /// before the empty-token test, so a segment that only sets a variable can still be flagged.
    /// </summary>
    static string? Review(string segment, string root, int depth, bool consumed)
    {
        var (tokens, opaque, shapeAssignments) = Words(segment, root);

        if (opaque is not null)
        {
            return opaque;
        }

        // Returns the name of the first assignment that GitExecutionVariable recognises.
        if (shapeAssignments.Select(GitExecutionVariable).FirstOrDefault(name => name is not null) is { } variable)
        {
            return $"set `{variable}`, which can run an unreviewed command";
        }

        if (shapeAssignments.Select(GitLocationVariable).FirstOrDefault(name => name is not null) is { } location)
        {
            return $"set `{location}`, which can point `git` outside the workspace";
        }

        if (shapeAssignments.Select(CodeExecutionVariable).FirstOrDefault(name => name is not null) is { } code)
        {
            return $"set `{code}`, which can run unreviewed code";
        }

        if (tokens.Count == 0)
        {
            return null;
        }

        var program = Program(tokens[0]);
        var rest = tokens.Skip(1).ToList();

        if (Array.Exists(ShellPrograms, value => string.Equals(value, program, StringComparison.OrdinalIgnoreCase)) && ShellExecutionVariable(program, shapeAssignments) is { } shell)
        {
            return $"set `{shell}`, which can run an unreviewed file with `{program}`";
        }

        if (IsOutsideArgument(tokens[0], root))
        {
            return $"run `{program}` on a path outside the workspace";
        }

        if (RunsWorkspaceFile(tokens[0]))
        {
            return $"run `{Normalize(tokens[0])}`, a file whose contents are not reviewed";
        }

        if (SourcedFile(program, rest) is { } sourced)
        {
            return sourced;
        }

        if (StdinScript(tokens[0], program, rest) is { } piped)
        {
            return piped;
        }

        if (Array.Exists(ShellPrograms, value => string.Equals(value, program, StringComparison.OrdinalIgnoreCase)))
        {
            if (LoginShell(rest))
            {
                return LoginReason(program);
            }

            var (script, read) = Script(rest);

            // An extracted script is reviewed recursively. Without one, the shell is flagged for
            // an outside argument or a script file, and a bare shell passes.
            return script is not null ? Reason(script, root, depth + 1, consumed, read) :
                AnyOutsideArgument(program, rest, root, consumed) ? $"run a script outside the workspace with `{program}`" :
                ShellScriptFile(WithoutRedirections(rest)) ? $"run a script whose contents are not reviewed with `{program}`" :
                null;
        }

        if (Array.Exists(ExecutorPrograms, value => string.Equals(value, program, StringComparison.OrdinalIgnoreCase)) && ExecutorPayload(rest, root, depth, consumed) is { } payload)
        {
            return payload;
        }

        // The handler body is reviewed with its quotes stripped. A single-quoted handler is
        // reviewed as literal text.
        if (string.Equals(program, "trap", StringComparison.OrdinalIgnoreCase) && TrapHandler(rest) is { } handler && handler.Trim('"', '\'') is { Length: > 0 } body && Reason(body, root, depth + 1, consumed, handler[0] == '\'') is { } trapped)
        {
            return trapped;
        }

        if (Array.Exists(PrivilegedPrograms, value => string.Equals(value, program, StringComparison.OrdinalIgnoreCase)))
        {
            return $"run `{program}`, which can affect the whole host";
        }

        if (Array.Exists(RemotePrograms, value => string.Equals(value, program, StringComparison.OrdinalIgnoreCase)))
        {
            return $"run `{program}`, which reaches a remote host";
        }

        if (UsesConfigFile(program, rest))
        {
            return $"run `{program}` with a configuration file whose contents are not reviewed";
        }

        if (StartsNetworkListener(program, rest) is { } listener)
        {
            return listener;
        }

        if (ReachesRemoteHost(program, rest) is { } remote)
        {
            // The same remote-host reason is reworded when the arguments also upload a file.
            return UploadsFile(program, rest) ? $"upload a file to the remote host `{remote}`" : $"reach the remote host `{remote}`";
        }

        if (InlineCode(program, rest) is { } inline)
        {
            // If the inline code itself yields no reason, a positional file outside the workspace
            // can still flag the call.
            return InlineReason(program, inline, root, depth) ?? PositionalOutsideFile(program, rest, root);
        }

        if (OpaqueCode(program, rest) is not null)
        {
            return $"run `{program}` inline code that cannot be reviewed";
        }

        if (GitReason(program, rest, root) is { } git)
        {
            return git;
        }

        if (DestructiveDeletion(program, rest, root) is { } destructive)
        {
            return destructive;
        }

        if (ExecutedCommands(tokens, root, depth) is { } command)
        {
            return command;
        }

        // A script file is reported only when no argument leaves the workspace. Otherwise the
        // outside-path reason takes precedence.
        return RunsScriptFile(program, rest) && !AnyOutsideArgument(program, rest, root, consumed) ? $"run a script whose contents are not reviewed with `{program}`" :
            AnyOutsideArgument(program, rest, root, consumed) ? $"run `{program}` on a path outside the workspace" : null;
    }

    /// <summary>
    /// Handles `git` and programs that stand for it. Config programs get GitConfigSubcommand
    /// prepended so they are reviewed as `git` running that subcommand.
    /// </summary>
    static string? GitReason(string program, List<string> arguments, string root)
    {
        if (Array.Exists(GitRemoteWritingPrograms, value => string.Equals(value, program, StringComparison.OrdinalIgnoreCase)))
        {
            return "push to a remote";
        }

        if (Array.Exists(GitConfigPrograms, value => string.Equals(value, program, StringComparison.OrdinalIgnoreCase)))
        {
            arguments = [ GitConfigSubcommand, .. arguments ];
        }
        else if (!string.Equals(program, "git", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var regrouped = Regroup(arguments);
        var tokens = regrouped.Select(Bare).ToList();

        // Escaping is checked on the raw arguments, before regrouping and Bare rewrite them.
        if (arguments.Exists(EscapesWhitespace))
        {
            return "run a `git` command whose escaping hides its subcommand from the review";
        }

        if (tokens.Exists(token => Option(GitConfigurationOptions, token, StringComparison.Ordinal) is not null))
        {
            return "run `git` with an inline configuration, which can change how it runs a command";
        }

        // The subcommand is the first operand once GitValueOptions and their values are skipped.
        // With no operands there is nothing to judge.
        var operands = Operands(tokens, GitValueOptions);

        if (operands.Count == 0)
        {
            return null;
        }

        var subcommand = operands[0];

        if (subcommand.Contains('$') || subcommand.Contains('`') || subcommand.Contains('\u0001'))
        {
            return "run a `git` subcommand whose quoting hides it from the review";
        }

        if (Array.Exists(GitRemoteWritingSubcommands, value => string.Equals(value, subcommand, StringComparison.OrdinalIgnoreCase)))
        {
            return "push to a remote";
        }

        if (DestructiveGitOperation(subcommand, tokens, operands, root) is { } destructive)
        {
            return destructive;
        }

        return string.Equals(subcommand, GitConfigSubcommand, StringComparison.OrdinalIgnoreCase) ? GitConfigReason(tokens, operands) : null;
    }

    /// <summary>
    /// `reset` needs `--hard` and `clean` needs a force option. The checkout family is flagged when
    /// any later operand names the whole workspace, or when it is forced with no path-like operand,
    /// as in `git checkout -f main`.
    /// </summary>
    static string? DestructiveGitOperation(string subcommand, List<string> tokens, List<string> operands, string root)
    {
        if (string.Equals(subcommand, "reset", StringComparison.OrdinalIgnoreCase))
        {
            return tokens.Exists(token => string.Equals(token, "--hard", StringComparison.OrdinalIgnoreCase)) ? "discard uncommitted changes with `git reset --hard`" : null;
        }

        if (string.Equals(subcommand, "clean", StringComparison.OrdinalIgnoreCase))
        {
            return tokens.Exists(ForceOption) ? "remove untracked files from the workspace with `git clean`" : null;
        }

        if (string.Equals(subcommand, "checkout", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(subcommand, "restore", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(subcommand, "switch", StringComparison.OrdinalIgnoreCase))
        {
            var references = operands.Skip(1);
            return references.Any(pathspec => WholeTreeReference(pathspec, root)) ||
                (tokens.Exists(ForceOption) && references.All(reference => !PathspecLike(reference)))
                    ? $"discard uncommitted changes with `git {subcommand}`"
                    : null;
        }

        return null;
    }

    static string? DestructiveDeletion(string program, List<string> arguments, string root)
    {
        if (string.Equals(program, "rm", StringComparison.OrdinalIgnoreCase))
        {
            var recursive = false;
            var nonRoot = false;

            foreach (var argument in arguments)
            {
                var token = Normalize(argument);

                // The only long option treated as recursive is `--recursive`; short clusters match
                // on `r` or `R`.
                if (token.StartsWith("--", StringComparison.Ordinal))
                {
                    recursive |= string.Equals(token, "--recursive", StringComparison.OrdinalIgnoreCase);
                }
                else if (token.Length > 1 && token[0] == '-')
                {
                    recursive |= ShortOptionWord(token, 'r') || ShortOptionWord(token, 'R');
                }
                else
                {
                    nonRoot |= WholeTreeReference(token, root);
                }
            }

            return recursive && nonRoot ? DestructiveTreeReason : null;
        }

        return string.Equals(program, "find", StringComparison.OrdinalIgnoreCase) && FindDeletesRoot(arguments, root) ? DestructiveTreeReason : null;
    }

    /// <summary>
    /// Deletion means `-delete`, or an ExecCommands token directly followed by `rm`. Every non-dash
    /// argument is collected as a path, and with no paths the call still counts.
    /// </summary>
    static bool FindDeletesRoot(List<string> arguments, string root)
    {
        var execution = false;
        var paths = new List<string>();

        for (var i = 0; i < arguments.Count; i++)
        {
            var argument = Normalize(arguments[i]);

            if (argument.StartsWith('-'))
            {
                execution |= string.Equals(argument, "-delete", StringComparison.OrdinalIgnoreCase) ||
                    (Array.Exists(ExecCommands, value => string.Equals(value, argument, StringComparison.OrdinalIgnoreCase)) && i + 1 < arguments.Count && string.Equals(Program(arguments[i + 1]), "rm", StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                paths.Add(argument);
            }
        }

        return execution && (paths.Count == 0 || paths.Exists(path => ResolvesToRoot(path, root)));
    }

    static bool WholeTreeReference(string token, string root)
    {
        var parent = token.TrimEnd('/');
        var separator = parent.LastIndexOf('/');
        var directory = separator < 0 ? string.Empty : parent[..separator];
        var wildcard = separator < 0 ? parent : parent[(separator + 1)..];

        return wildcard is "*" or "**" or ".*" ? ResolvesToRoot(directory.Length == 0 ? Path.IsPathRooted(parent) ? "/" : "." : directory, root) : ResolvesToRoot(parent, root);
    }

    /// <summary>
    /// Only a dot, dot-dot, or an explicit relative or absolute path counts. A bare name such as
    /// `main` reads as a branch rather than a path.
    /// </summary>
    static bool PathspecLike(string token) => token is "." or ".." || token.StartsWith("./", StringComparison.Ordinal) || token.StartsWith("../", StringComparison.Ordinal) || token.StartsWith('/');

    /// <summary>
    /// Relative values are joined to root and resolved through HostPaths.Real, then compared
    /// ordinally with root. An empty value never matches.
    /// </summary>
    static bool ResolvesToRoot(string value, string root) => value.Length > 0 && string.Equals(HostPaths.Real(Path.IsPathRooted(value) ? value : Path.Combine(root, value)), root, StringComparison.Ordinal);

    /// <summary>
    /// Options that target a configuration outside the workspace are reported before any key is
    /// inspected.
    /// </summary>
    static string? GitConfigReason(List<string> tokens, List<string> operands)
    {
        if (tokens.Exists(token => Option(GitOutsideWorkspaceOptions, token, StringComparison.Ordinal) is not null))
        {
            return "write a `git` configuration outside the workspace";
        }

        return GitCommandSetting(operands) ? "write a `git` configuration that can run an unreviewed command" : null;
    }

    static string? GitExecutionVariable(string assignment)
    {
        var name = AssignmentName(assignment);
        // Names starting with GitConfigurationPrefix count as well as the listed names.
        return Array.Exists(GitExecutionVariables, value => string.Equals(value, name, StringComparison.Ordinal)) || name.StartsWith(GitConfigurationPrefix, StringComparison.Ordinal) ? name : null;
    }

    static string? GitLocationVariable(string assignment)
    {
        var name = AssignmentName(assignment);
        return Array.Exists(GitLocationVariables, value => string.Equals(value, name, StringComparison.Ordinal)) ? name : null;
    }

    static string? CodeExecutionVariable(string assignment)
    {
        var name = AssignmentName(assignment);
        return Array.Exists(CodeExecutionVariables, value => string.Equals(value, name, StringComparison.Ordinal)) || name.StartsWith(LuaInitPrefix, StringComparison.Ordinal) ? name : null;
    }

    /// <summary>
    /// For bash, BASH_ENV is reported alone, while ENV counts only together with POSIXLY_CORRECT.
    /// For zsh, ZDOTDIR is reported, and shells in EnvShells are reported for ENV.
    /// </summary>
    static string? ShellExecutionVariable(string program, IEnumerable<string> assignments)
    {
        var names = assignments.Select(AssignmentName).ToList();

        if (string.Equals(program, "bash", StringComparison.OrdinalIgnoreCase))
        {
            return names.Contains("BASH_ENV") ? "BASH_ENV" : names.Contains("ENV") && names.Contains("POSIXLY_CORRECT") ? "ENV" : null;
        }

        if (string.Equals(program, "zsh", StringComparison.OrdinalIgnoreCase) && names.Contains("ZDOTDIR"))
        {
            return "ZDOTDIR";
        }

        return Array.Exists(EnvShells, value => string.Equals(value, program, StringComparison.OrdinalIgnoreCase)) && names.Contains("ENV") ? "ENV" : null;
    }

    /// <summary>
    /// Skips the subcommand and drops the last operand, treated as the value, so in `git config
    /// &lt;key&gt; &lt;value&gt;` only the key is tested.
    /// </summary>
    static bool GitCommandSetting(List<string> operands) => operands.Skip(1).SkipLast(1).Any(GitExecutionKey);
}
