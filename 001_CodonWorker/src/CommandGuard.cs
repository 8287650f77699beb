using System.Buffers;
using System.Linq;
using System.Text;

namespace Codon.Worker;

// The command submitted to a shell is a program in its own right: its wrappers
// and interpreters decide what runs at all, so deciding from the binary name
// alone is unsound.
public static partial class CommandGuard
{
    // The command text as the shell reads it: heredoc bodies are program
    // input, not command text, and a body whose terminator never appears
    // runs to the end of input
    static (string Command, List<(string Source, string Body, int Start, int End)> Sources, bool Unterminated) Heredocs(string command)
    {
        var quarantine = Substitutions(command).ToList();
        var sources = new List<(string Source, string Body, int Start, int End)>();
        var quarantined = new List<(int Start, int End)>();
        var position = 0;
        var quote = '\0';
        var ansiC = false;
        for (var index = 0; index < command.Length; index++)
        {
            // A substitution's inner text is scanned as a command of its own. Its heredoc bodies
            // are shifted back to outer offsets and quarantined, so the outer scan skips them too.
            var substitution = quarantine.FindIndex(span => span.Start <= index && index < span.End);
            if (substitution >= 0)
            {
                var (from, stop) = quarantine[substitution];
                // The inner text starts past `$(` (two characters) or past a backtick (one); stop
                // is the closing character, so it is left out.
                var start = command[from] == '$' ? from + 2 : from + 1;
                var nested = Heredocs(command[start..stop]);
                // Any unreadable nested body makes the whole command unreadable, with no sources
                // kept.
                if (nested.Unterminated) return (command, [], true);
                foreach (var (source, body, relative, end) in nested.Sources)
                {
                    sources.Add((source, body, start + relative, start + end));
                    quarantined.Add((start + relative, start + end));
                }
                // The loop increment lands on the closing character, which is then scanned as
                // ordinary text because span.End is exclusive here.
                index = stop - 1;
                continue;
            }
            var skipped = quarantined.FindIndex(body => body.Start <= index && index < body.End);
            if (skipped >= 0)
            {
                index = quarantined[skipped].End - 1;
                continue;
            }
            var character = command[index];
            if (quote == '\'')
            {
                // Only inside `$'…'` does a backslash escape the next character, so `\'` does not
                // close it. In plain single quotes a backslash is literal.
                if (character == '\\' && ansiC) index++;
                else if (character == '\'')
                {
                    quote = '\0';
                    ansiC = false;
                }
                continue;
            }
            if (quote == '"')
            {
                if (character == '\\' && index + 1 < command.Length) index++;
                else if (character == '"') quote = '\0';
                continue;
            }
            if (character == '\\' && index + 1 < command.Length)
            {
                index++;
                continue;
            }
            if (character == '$' && index + 1 < command.Length && command[index + 1] == '\'')
            {
                quote = '\'';
                ansiC = true;
                index++;
                continue;
            }
            if (character is '"' or '\'')
            {
                quote = character;
                continue;
            }
            if (character == '#' && AtSegmentStart(command, index))
            {
                // An unquoted `#` that starts a word opens a comment that ends
                // at the line's newline, so its text — quotes included — is
                // dead; the newline itself is scanned next, so a heredoc body
                // can follow.
                var newline = command.IndexOf('\n', index);
                // The loop increment lands on the newline, or past the end where the comment
                // reaches end of input.
                index = newline < 0 ? command.Length - 1 : newline - 1;
                continue;
            }
            if (character == '<' && index + 2 < command.Length && command[index + 1] == '<' && command[index + 2] == '<')
            {
                // A here-string is one word fed to the command's standard
                // input; a word that overlaps a substitution is left to it, and
                // one that expands cannot be read literally
                if (index == 0 || command[index - 1] != '<')
                {
                    var (end, word, hereString) = HereStringWord(command, index + 3);
                    // Without a readable word, or where the word overlaps a substitution, only
                    // this `<` is skipped. The `<` after it then fails the `<<` check because a
                    // `<` precedes it.
                    if (!hereString || quarantine.FindIndex(span => span.Start < end && span.End > index + 3) >= 0) continue;
                    // A word that expands cannot be read literally, so the whole command is
                    // treated as unreadable.
                    if (word == null) return (command, [], true);
                    var who = HeredocPrefix(command, index);
                    // A here-string's span is empty and not quarantined, so its word stays in the
                    // sanitized command text.
                    sources.Add((who, word, end, end));
                    index = end - 1;
                    continue;
                }
            }
            if (character == '<' && index + 1 < command.Length && command[index + 1] == '<' && (index <= 0 || command[index - 1] != '<'))
            {
                // Unquoted, <<-TAG and <<'TAG' open the same body as <<TAG; the
                // delimiter word keeps its case
                var dashed = index + 2 < command.Length && command[index + 2] == '-';
                var id = dashed ? index + 3 : index + 2;
                while (id < command.Length && command[id] is '\t' or ' ') id++;
                string tag;
                if (id < command.Length && command[id] == '\'')
                {
                    var end = command.IndexOf('\'', id + 1);
                    if (end < 0) return (command, [], true);
                    tag = command[(id + 1)..end];
                    id = end + 1;
                }
                else if (id < command.Length && command[id] == '"')
                {
                    var end = command.IndexOf('"', id + 1);
                    if (end < 0) return (command, [], true);
                    tag = command[(id + 1)..end];
                    // A double-quoted delimiter keeps its literal reading
                    // without the quoting's expansion, so any expansion char
                    // leaves the body unread rather than a guess at the tag
                    if (tag.Contains('$') || tag.Contains('`') || tag.Contains('\\')) return (command, [], true);
                    id = end + 1;
                }
                else
                {
                    var tagStart = id;
                    while (id < command.Length && (char.IsAsciiLetterOrDigit(command[id]) || command[id] is '-' or '.' or '_')) id++;
                    tag = command[tagStart..id];
                }
                // A delimiter must end at a blank or a separator, and without a
                // word `<<` opens no body; either way the body cannot be read
                if (tag.Length == 0 || id < command.Length && command[id] is not ('\t' or '\n' or '\r' or ' ' or '&' or '(' or ')' or ';' or '|')) return (command, [], true);
                // The shell reads the body from the lines after the next
                // newline — a pipeline or redirection there still pipes or
                // redirects it — and never before the body of the previous one
                var lineEnd = command.IndexOf('\n', id);
                // Start at the line after the operator's newline, but never before the end of the
                // previous body. In `cat <<A <<B\n1\nA\n2\nB\n`, B's body begins after the `A`
                // line, not at `1`.
                var start = Math.Max(lineEnd < 0 ? command.Length : lineEnd + 1, position);
                var lineStart = start;
                string? body = null;
                var next = command.Length;
                while (lineStart < command.Length)
                {
                    var stop = command.IndexOf('\n', lineStart);
                    var at = stop < 0 ? command.Length : stop;
                    var line = command[lineStart..at].TrimEnd('\r');
                    // With `<<-`, leading tabs are ignored only on the terminator line; the body
                    // keeps its own tabs. Trailing `\r` is dropped, so CRLF input still matches.
                    if (line == tag || dashed && line.TrimStart('\t') == tag)
                    {
                        body = command[start..lineStart];
                        next = stop < 0 ? command.Length : stop + 1;
                        break;
                    }
                    lineStart = stop < 0 ? command.Length : stop + 1;
                }
                // An unterminated body runs to the end of input
                body ??= command[start..];
                sources.Add((HeredocPrefix(command, index), body, start, next));
                quarantined.Add((start, next));
                position = next;
                // Scanning resumes right after the delimiter, so the rest of the operator's line
                // is still read as command text.
                index = id - 1;
            }
        }
        var sanitized = new System.Text.StringBuilder(command.Length);
        var copied = 0;
        foreach (var (start, end) in quarantined)
        {
            // A body that starts inside the range just cut is already gone and must not rewind the
            // copy.
            if (start < copied) continue;
            sanitized.Append(command, copied, start - copied);
            copied = end;
        }
        sanitized.Append(command, copied, command.Length - copied);
        return (sanitized.ToString(), sources, false);
    }

    static (int End, string? Word, bool HereString) HereStringWord(string command, int start)
    {
        var index = start;
        while (index < command.Length && command[index] is '\t' or ' ') index++;
        // The word as the shell reads it: quotes keep whitespace literal and
        // come off the word when they close; any expansion leaves it unread
        static bool HereStringTerminator(char c) =>
            c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' ||
            c is '<' or '>' || SeparatorValues.Contains(c);
        // With no word after `<<<`, the operator is not treated as a here-string.
        if (index >= command.Length || HereStringTerminator(command[index])) return (index, null, false);
        var word = new System.Text.StringBuilder();
        var quote = '\0';
        var ansiC = false;
        var expands = false;
        while (index < command.Length)
        {
            var c = command[index];
            if (quote == '\0')
            {
                if (HereStringTerminator(c)) break;
                if (c == '\\' && index + 1 < command.Length)
                {
                    word.Append(command[index + 1]);
                    index += 2;
                    continue;
                }
                if (c == '$' && index + 1 < command.Length && command[index + 1] == '\'')
                {
                    quote = '\'';
                    ansiC = true;
                    index += 2;
                    continue;
                }
                if (c is '"' or '\'')
                {
                    quote = c;
                    index++;
                    continue;
                }
                // An unquoted `$` at the very end of input stays literal. `~` expands only as the
                // word's first character.
                if (c == '$' && index + 1 < command.Length || c == '~' && word.Length == 0) expands = true;
                else word.Append(c);
                index++;
                continue;
            }
            if (quote == '"')
            {
                // Inside double quotes a backslash escapes only `"` and `\`; before anything else
                // it stays in the word.
                if (c == '\\' && index + 1 < command.Length && command[index + 1] is '"' or '\\')
                {
                    word.Append(command[index + 1]);
                    index += 2;
                    continue;
                }
                if (c == '"') quote = '\0';
                else if (c == '$' || c == '`') expands = true;
                else word.Append(c);
                index++;
                continue;
            }
            if (ansiC && c == '\\' && index + 1 < command.Length)
            {
                var escape = command[index + 1];
                switch (escape)
                {
                    case 'a': word.Append('\a'); break;
                    case 'b': word.Append('\b'); break;
                    case 'e': word.Append('\x1b'); break;
                    case 'f': word.Append('\f'); break;
                    case 'n': word.Append('\n'); break;
                    case 'r': word.Append('\r'); break;
                    case 't': word.Append('\t'); break;
                    case 'v': word.Append('\v'); break;
                    case '\'' or '\\': word.Append(escape); break;
                    default:
                        // bash keeps an unknown escape's backslash and
                        // expands \x, \u and \U; octal goes a step further
                        expands |= escape is 'x' or 'X' or 'u' or 'U' || char.IsAsciiDigit(escape);
                        word.Append('\\').Append(escape);
                        break;
                }
                index += 2;
                continue;
            }
            if (c == '\'')
            {
                quote = '\0';
                ansiC = false;
            }
            else word.Append(c);
            index++;
        }
        // An unclosed quote means there is no here-string at all, while an expanding word returns
        // a null word with HereString set.
        return quote != '\0' ? (index, null, false) : (index, expands ? null : word.ToString(), true);
    }

    // The command that reads a heredoc body: its segment's text up to the
    // operator, less a leading standard input descriptor
    static string HeredocPrefix(string command, int here)
    {
        var index = StdinFdDesignator(command, here);
        // For `cat 0<<EOF` the prefix is `cat `, without the `0`.
        var end = index >= 0 ? index : here;
        var start = PrefixStart(command, end);
        return command[start..end];
    }

    // A run of zeros that starts a word right before the operator names
    // standard input by its descriptor; its start, or -1 where there is none
    static int StdinFdDesignator(string command, int here)
    {
        var from = here;
        while (from > 0 && command[from - 1] == '0') from--;
        // Only a run of zeros that begins a word counts: in `10<<` the zero follows `1`, so the
        // result is -1.
        return from >= here || !AtSegmentStart(command, from) ? -1 : from;
    }

    // Whether a word starts at index: at the start of input, or after a blank
    // or a separator
    static bool AtSegmentStart(string command, int index) =>
        index == 0 || char.IsWhiteSpace(command[index - 1]) || SeparatorValues.Contains(command[index - 1]);

    static int PrefixStart(string command, int end)
    {
        // The segment starts past its last separator; the `&` of a
        // redirection counts only as part of `|&`.
        for (var back = end - 1; back >= 0; back--)
            if (command[back] == '&' && Redirected(command, back) ? back > 0 && command[back - 1] == '|' : SeparatorValues.Contains(command[back])) return back + 1;
        return 0;
    }

    // Whether a command substitution's output is executed as a command: the
    // words before it on its segment, and the partial word it sits in, decide
    // where it sits
    static bool SubstitutionAtCommandPosition(string command, int index, string root, bool literal, int depth = 0)
    {
        // Past a few levels of nested scripts the answer errs on the side of
        // execution
        if (depth > 4) return true;
        if (SplicesIntoScript(command, index, root)) return true;
        // Masking keeps separators inside other substitutions from cutting the segment short.
        var masked = Masked(command);
        var start = index;
        while (start > 0 && Array.IndexOf(Separators, masked[start - 1]) < 0)
            start--;
        var line = masked[start..index];
        // The partially entered word is the text after the last blank
        var at = line.LastIndexOfAny([' ', '\t']);
        // A line ending in a blank leaves an empty partial word. With no blank at all, the whole
        // line is the partial word.
        var partial = at >= 0 && at == line.Length - 1 ? "" : line[(at + 1)..];
        var before = masked[start..(index - partial.Length)];
        var leading = Leading(before, root);
        var evaluated = EvalScript(before, leading, partial, root, depth);
        // Where the words are eval's arguments, the eval script's own reading decides the answer.
        if (evaluated is { } script) return script;
        if (leading.Count == 0)
        {
            var normalized = Normalize(partial);
            if (!AtCommandPosition(command, index)) return false;
            if (normalized.Length > 0)
            {
                if (normalized[0] != '-' && (IsAssignment(partial) || at == line.Length - 1 || BacktickBody(command, start))) return Executed(before, EnclosingQuote(command, index) >= 0);
                return true;
            }
            // With an empty partial word, the substitution starts the first word of its segment.
            return !PlainArgument(command, index, root, literal);
        }
        var inline = InlineScript(leading, partial);
        // The script after a shell's script option is read again as a command, ending at the
        // substitution.
        if (inline is { } script2 && SubstitutionAtCommandPosition(script2, script2.Length, root, false, depth + 1)) return true;
        if ((literal ? RunsShell(leading, partial, true) : RunsScript(leading, partial, false)) || ExecutesSubstitution(leading, command, index, literal)) return true;
        if (Executed(before, EnclosingQuote(command, index) >= 0)) return true;
        return false;
    }

    // A shell or an interpreter followed by options only takes a substitution
    // that is a whole word as what it runs
    static bool ExecutesSubstitution(List<string> leading, string command, int index, bool literal)
    {
        // Only a bare shell or interpreter whose other words are all options qualifies.
        if (literal || !leading.Skip(1).All(token => Normalize(token).StartsWith('-'))) return false;
        if (ShellPrograms.Contains(Program(leading[0]), StringComparer.OrdinalIgnoreCase) || Interpreter(Program(leading[0])) != null)
            return SubstitutionWord(command, index);
        return false;
    }

    // Whether the substitution at index is a whole word: what follows its
    // close ends the word
    static bool SubstitutionWord(string command, int index)
    {
        // An index at the end of the text is taken as a whole word.
        if (index >= command.Length) return true;
        var close = SubstitutionEnd(command, index);
        if (close < 0) return false;
        var follower = close + 1;
        // Closing double quotes do not extend the word
        while (follower < command.Length && command[follower] == '"') follower++;
        return follower == command.Length || char.IsWhiteSpace(command[follower]) || Array.IndexOf(Separators, command[follower]) >= 0;
    }

    static int SubstitutionEnd(string command, int index)
    {
        if (index >= command.Length) return -1;
        // The suffix is rescanned, so a span starting at 0 is the one opening at index; its
        // relative close is shifted back by index.
        foreach (var (start, end) in Substitutions(command[index..])) if (start == 0) return index + end;
        return -1;
    }

    // The script a shell's script option introduces, from the words after
    // that option through the partial word; null where there is none
    static string? InlineScript(List<string> leading, string @partial)
    {
        var scriptIndex = -1;
        for (var i = 1; ShellPrograms.Contains(Program(leading[0]), StringComparer.OrdinalIgnoreCase) && i < leading.Count; i++)
        {
            var option = Normalize(leading[i]);
            if (!option.StartsWith('-')) break;
            if (ShellScript(option))
            {
                scriptIndex = i;
                break;
            }
        }
        if (scriptIndex < 0) return null;
        var words = leading.Skip(scriptIndex + 1).Append(@partial).Where(token => token.Length > 0).ToList();
        // A trailing blank keeps an empty partial word a fresh word. An opening quote around the
        // script is stripped so its text reads as commands.
        return (string.Join(' ', words) + (partial.Length == 0 ? " " : "")).TrimStart('"', '\'');
    }

    // A word right after a backtick starts the backtick's command
    static bool BacktickBody(string command, int start) => start > 0 && command[start - 1] == '`';

    // The command text with every substitution blanked out, so the text
    // around it can be read without its content getting in the way
    static string Masked(string command)
    {
        var characters = command.ToCharArray();
        // The fill covers the closing character too, since End is inclusive.
        foreach (var (start, end) in Substitutions(command)) Array.Fill(characters, '\x01', start, end - start + 1);
        return new string(characters);
    }

    // Each command substitution's span, from its `$(` or opening backtick to
    // its close; where quoted is given, the characters a quote covers outside
    // any substitution are marked in it
    static IEnumerable<(int Start, int End)> Substitutions(string command, bool[]? quoted = null)
    {
        var enclosing = new Stack<(int Start, char Kind, int Depth, char Quote, bool AnsiC)>();
        var quote = '\0';
        var ansiC = false;
        var i = 0;
        while (i < command.Length)
        {
            var inBackticks = enclosing.Count > 0 && enclosing.Peek().Kind == '`';
            var topLevel = quoted != null && enclosing.Count == 0;
            if (quote == '\'' && !inBackticks)
            {
                if (topLevel) quoted![i] = true;
                if (command[i] == '\\' && ansiC)
                {
                    if (topLevel && i + 1 < command.Length) quoted![i + 1] = true;
                    i += 2;
                }
                else
                {
                    if (command[i] == '\'')
                    {
                        quote = '\0';
                        ansiC = false;
                    }
                    i++;
                }
                continue;
            }
            if (command[i] == '\\')
            {
                if (topLevel && quote == '"' && i + 1 < command.Length)
                {
                    quoted![i] = true;
                    quoted[i + 1] = true;
                }
                // A backslash skips the next character everywhere, so an escaped backtick or quote
                // never opens or closes anything.
                i += 2;
                continue;
            }
            if (command[i] == quote && quote != '\0' && !inBackticks)
            {
                if (topLevel) quoted![i] = true;
                quote = '\0';
                i++;
                continue;
            }
            if (quote == '\0' && !inBackticks && command[i] == '$' && i + 1 < command.Length && command[i + 1] == '\'')
            {
                quote = '\'';
                ansiC = true;
                i += 2;
                continue;
            }
            if (quote == '\0' && !inBackticks && command[i] is '"' or '\'')
            {
                if (topLevel) quoted![i] = true;
                quote = command[i];
                i++;
                continue;
            }
            if (enclosing.Count > 0 && quote == '\0')
            {
                var (start, kind, depth, outerQuote, outerAnsiC) = enclosing.Peek();
                // A backtick closes at the next unquoted backtick, so backticks never nest. `$(`
                // closes only at a `)` with no open inner parenthesis: in `$(f (a))` the first `)`
                // brings depth back to 0 and the second closes.
                if (kind == '`' && command[i] == '`' || kind == '(' && command[i] == ')' && depth == 0)
                {
                    enclosing.Pop();
                    quote = outerQuote;
                    ansiC = outerAnsiC;
                    // Spans are yielded as they close, so a nested substitution comes before the
                    // one enclosing it. End is the closing character itself, not one past it.
                    yield return (start, i);
                    i++;
                    continue;
                }
                if (kind == '(' && command[i] is '(' or ')')
                {
                    enclosing.Pop();
                    enclosing.Push((start, kind, command[i] == '(' ? depth + 1 : depth - 1, outerQuote, outerAnsiC));
                    i++;
                    continue;
                }
            }
            if (command[i] == '`' || command[i] == '$' && i + 1 < command.Length && command[i + 1] == '(')
            {
                // The quoting outside is saved and cleared, so quotes inside a substitution start
                // fresh and the outer quote resumes after the close.
                enclosing.Push((i, command[i] == '`' ? '`' : '(', 0, quote, ansiC));
                quote = '\0';
                ansiC = false;
                i += command[i] == '`' ? 1 : 2;
                continue;
            }
            if (topLevel && quote == '"') quoted![i] = true;
            i++;
        }
    }

    // Whether the substitution's text becomes script text: an argument of
    // `eval`, or a double-quoted word that is an eval argument or a script
    static bool SplicesIntoScript(string command, int index, string root)
    {
        var quote = EnclosingQuote(command, index);
        // Inside single quotes the substitution is literal text and never expands.
        if (quote >= 0 && command[quote] == '\'') return false;
        var masked = Masked(command);
        if (EvalArgument(Trailing(masked[..index]))) return true;
        if (quote < 0 || command[quote] != '"') return false;
        // The words before the opening double quote decide whether the quoted word is eval's
        // argument or a shell's script.
        var before = Trailing(masked[..quote]);
        return EvalArgument(before) || ScriptWord(before, root);
    }

    // The text after the last separator
    static string Trailing(string text) => text[(text.AsSpan().LastIndexOfAny(SeparatorValues) + 1)..];

    static bool EvalArgument(string before)
    {
        var wrappers = WrapperChain(before).Wrappers;
        return wrappers.Count > 0 && string.Equals(wrappers[^1], "eval", StringComparison.OrdinalIgnoreCase);
    }

    // Whether the next word is a shell's script: it follows the shell's script
    // option with no operand between, or a wrapper's command option
    static bool ScriptWord(string before, string root)
    {
        var leading = Leading(before, root);
        // The shell's script option must be the last word before this one, with no operand between
        // it and the shell.
        return leading.Count >= 2 && ShellPrograms.Contains(Program(leading[0]), StringComparer.OrdinalIgnoreCase) && ShellScript(Normalize(leading[^1])) && Operands(leading.Skip(1).SkipLast(1).ToList(), ShellValueOptions).Count == 0 || ScriptOption(before);
    }

    // The words after `eval` read as a script of their own; null where the
    // words are not eval's arguments
    static bool? EvalScript(string before, List<string> leading, string @partial, string root, int depth)
    {
        if (!EvalArgument(before)) return null;
        // As in InlineScript, the trailing blank and the quote stripping keep the substitution's
        // place within the eval script.
        var script = (string.Join(' ', leading.Append(@partial).Where(token => token.Length > 0)) + (@partial.Length == 0 ? " " : "")).TrimStart('"', '\'');
        return IsAssignment(@partial) || SubstitutionAtCommandPosition(script, script.Length, root, false, depth + 1);
    }

    static bool ScriptOption(string before)
    {
        var words = PlainWords(before);
        if (words.Count < 2) return false;
        // The last word must be a command option of some wrapper in the chain formed by the words
        // before it.
        return WrapperChain(string.Join(' ', words.Slice(0, words.Count - 1))).Wrappers.Any(wrapper =>
            WrapperCommandOptions.TryGetValue(wrapper, out var options) && Option(options, words[^1], StringComparison.OrdinalIgnoreCase) != null);
    }

    // Whether the text before index, past blanks, leaves a command's place
    // open: not right after the `(` of a name's call
    static bool AtCommandPosition(string command, int index)
    {
        var at = index;
        while (at > 0 && command[at - 1] is '\t' or ' ') at--;
        // `(` after a name's character (as in `f(`) is a call's opening and leaves no command
        // place; `(` alone or after a blank does.
        return at == 0 || command[at - 1] != '(' || at < 2 || !char.IsLetterOrDigit(command[at - 2]) && command[at - 2] != '_';
    }

    // Whether a wrapper before the word runs it: one that executes its
    // arguments, unless quoting keeps a splitting wrapper's word whole, or one
    // given a command option
    static bool Executed(string before, bool quoted)
    {
        var (wrappers, options) = WrapperChain(before);
        return wrappers.Any(name => ExecutingWrappers.Contains(name, StringComparer.OrdinalIgnoreCase) && (!quoted || !SplittingWrappers.Contains(name, StringComparer.OrdinalIgnoreCase)))
            || wrappers.Any(name => WrapperCommandOptions.TryGetValue(name, out var flags) && options.Any(token => Option(flags, token, StringComparison.OrdinalIgnoreCase) != null));
    }

    static (List<string> Wrappers, List<string> Options) WrapperChain(string before) => WrapperChain(PlainWords(before));
}
