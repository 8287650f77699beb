namespace Codon.Worker;

public static partial class CommandGuard
{
    private static string LocalFileUri(string value)
    {
        if (!value.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;
        var path = value.Substring("file:".Length);
        if (path.StartsWith("//", StringComparison.Ordinal))
        {
            var remainder = path.Substring("//".Length);
            var index = remainder.IndexOfAny(['/', '?', '#']);
            path = index < 0 ? string.Empty : remainder.Substring(index);
        }
        var queryAt = path.IndexOfAny(['?', '#']);
        path = queryAt < 0 ? path : path.Substring(0, queryAt);
        return Uri.UnescapeDataString(path);
    }

    /// <summary>
    /// Returns whether a value beginning with a dollar sign is a shell expansion rather than a
    /// literal dollar sign.
    /// </summary>
    private static bool Expands(string value)
    {
        // Single-quoted, braced and parenthesized forms always expand. Other names count when they start with a
        // letter or underscore, end the value, are followed by quotes, or are followed by $, ., /
        // or \. So "$1/x" counts and "$1a-b" does not.
        if (value.Length < 2 || value[0] != '$') return false;
        if (value[1] is '\'' or '{' or '(') return true;
        var end = VariableEnd(value);
        var named = char.IsLetter(value[1]) || value[1] == '_';
        var quoted = false;
        while (end < value.Length && value[end] is '"' or '\'') { quoted = true; end++; }
        return end == value.Length || named || quoted || "$./\\".Contains(value[end]);
    }

    /// <summary>
    /// Returns whether a token contains an expansion after its first character: a backtick or
    /// parameter outside single quotes, or one inside a single quote that is never closed.
    /// </summary>
    private static bool ExpandsMidWord(string token)
    {
        bool protecting = false,
             quoted = false,
             word = true,
             found = false;

        for (var at = 0; at < token.Length; at++)
        {
            var value = token[at];
            if (value == '\\' && !protecting)
            {
                // The escaped character is skipped, and the leading position ends here.
                at++;
                word = false;
                continue;
            }
            if (value == '\'' && !quoted)
            {
                protecting = !protecting;
                continue;
            }
            if (value == '"' && !protecting)
            {
                quoted = !quoted;
                continue;
            }
            // The first character that is neither a quote nor escaped is skipped, because Expands
            // judges a leading dollar sign.
            if (word)
            {
                word = false;
                continue;
            }
            if (protecting)
            {
                // Inside single quotes these are literal. They count only if the quote is still
                // open at the end.
                found |= value is '$' or '`';
                continue;
            }
            if (value == '`' || (value == '$' && at + 1 < token.Length && ExpansionStart(token[at + 1])))
                return true;
        }

        return found && protecting;
    }

    private static bool ExpansionStart(char character)
    {
        return character is '\'' or '(' or '{'
            || VariableCharacter(character);
    }

    private static bool VariableCharacter(char character)
    {
        return char.IsLetterOrDigit(character)
            || character is '!' or '#' or '$' or '*' or '?' or '@' or '_';
    }

    /// <summary>
    /// Returns the index just past the variable name that follows a dollar sign.
    /// </summary>
    private static int VariableEnd(string value)
    {
        var index = 2;
        while (index < value.Length && VariableCharacter(value[index])) index++;
        return index;
    }

    /// <summary>
    /// Returns whether any branch of the first brace expansion in a value, joined to the text
    /// around it, names a path outside the given root.
    /// </summary>
    private static bool BraceExpandsOutside(string value, string root)
    {
        var open = value.IndexOf('{');
        var close = open < 0 ? -1 : value.IndexOf('}', open + 1);
        if (open < 0 || close < 0) return false;

        // Only the first brace pair is used, split on every comma with no nesting. "/w/{src,../x}"
        // tests "/w/src" and "/w/../x".
        var branches = value[(open + 1)..close].Split(',');
        var prefix = value[..open];
        var suffix = value[(close + 1)..];
        return branches.Any(member => OutsidePath(Normalize(prefix + member + suffix), root));
    }

    private enum HostPosition
    {
        Url,
        UserAtHost,
        Bare
    }
}
