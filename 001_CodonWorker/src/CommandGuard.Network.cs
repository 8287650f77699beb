namespace Codon.Worker;

public static partial class CommandGuard
{
    private static bool GitExecutionKey(string key) =>
        GitExecutionKeys.Contains(key, StringComparer.OrdinalIgnoreCase) ||
        key.StartsWith("alias.", StringComparison.OrdinalIgnoreCase) ||
        key.EndsWith(".sshCommand", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("credential.", StringComparison.OrdinalIgnoreCase) && key.EndsWith(".helper", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("merge.", StringComparison.OrdinalIgnoreCase) && key.EndsWith(".driver", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("merge.", StringComparison.OrdinalIgnoreCase) && key.EndsWith(".manualMerge", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("diff.", StringComparison.OrdinalIgnoreCase) && key.EndsWith(".textconv", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("diff.", StringComparison.OrdinalIgnoreCase) && key.EndsWith(".external", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("gpg.", StringComparison.OrdinalIgnoreCase) && key.EndsWith(".program", StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith("transport.", StringComparison.OrdinalIgnoreCase) && key.EndsWith(".helper", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    ///     Returns the endpoint a remote-capable program is working against, or null when none is found. Values of
    ///     curl and wget options are stepped over, and a `-h`/`--host` option names the host for the programs that
    ///     take one.
    /// </summary>
    private static string? ReachesRemoteHost(string program, List<string> arguments)
    {
        // grep, find, and the like take their pattern and search path as bare operands, so a scan anchoring on
        // those operands would read a filename as the destination.
        if (TextPrograms.Contains(program, StringComparer.OrdinalIgnoreCase) || SearchPrograms.Contains(program, StringComparer.OrdinalIgnoreCase))
            return null;

        var skipNext = false;
        var awaitHost = false;
        for (var i = 0; i < arguments.Count; i++)
        {
            if (skipNext) { skipNext = false; continue; }

            var token = Normalize(arguments[i]);
            if (token.Length == 0) continue;

            if (awaitHost)
            {
                awaitHost = false;
                if (IsRemoteHost(Unquoted(token), HostPosition.UserAtHost)) return token;
                continue;
            }

            if (token.StartsWith('-'))
            {
                var equals = token.IndexOf('=');
                // Only a long option with `=` splits here. A separate long value is handled by
                // `awaitHost` or read as an operand.
                if (token.StartsWith("--", StringComparison.Ordinal) && equals > 2)
                {
                    var name = token[..equals];
                    // Values of curl and wget options are never destinations, even when they look
                    // like a host.
                    if (TransferValueOption(program, name)) continue;
                    if (HostValueOption(program, name))
                    {
                        var host = Unquoted(token[(equals + 1)..]);
                        if (IsRemoteHost(host, HostPosition.UserAtHost)) return host;
                        continue;
                    }

                    token = token[(equals + 1)..];
                }
                else
                {
                    // Both the program check and the prefix check ignore case, so a joined `-H`
                    // value is also read as a host here.
                    if (token.Length > 2 && HostValueOption(program, "-h") &&
                        token.StartsWith("-h", StringComparison.OrdinalIgnoreCase))
                    {
                        // redis-cli joins its short options to their values, so `-h10.0.0.1` names the host without a
                        // space.
                        var host = Unquoted(token[2..]);
                        if (IsRemoteHost(host, HostPosition.UserAtHost)) return host;
                    }

                    // Only an exact, separate value option skips the next argument. A joined form
                    // such as `-ofile` carries its own value.
                    skipNext = TransferValueOption(program, token);
                    awaitHost = HostValueOption(program, token);
                    continue;
                }
            }

            var destination = RemoteHost(program, token);
            if (destination is not null) return destination;
        }

        return null;
    }

    private static bool HostValueOption(string program, string token) =>
        RemoteHostOptionPrograms.Contains(program, StringComparer.OrdinalIgnoreCase) &&
        HostValueOptions.Contains(token, StringComparer.OrdinalIgnoreCase);

    private static bool TransferValueOption(string program, string token)
    {
        // Only curl and wget have value options to step over. Any other program skips nothing.
        var options = string.Equals(program, "curl", StringComparison.OrdinalIgnoreCase) ? CurlValueOptions
            : string.Equals(program, "wget", StringComparison.OrdinalIgnoreCase) ? WgetValueOptions
            : null;
        return options is not null && options.Contains(token, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    ///     curl reads further options from the file named by `-K` / `--config`, and wget runs commands given with
    ///     `-e` / `--execute`. In a bundle of short options the letter counts when it comes before any option that
    ///     takes a value, since that option would take the rest of the bundle as its value.
    /// </summary>
    private static bool UsesConfigFile(string program, List<string> arguments)
    {
        if (!TransferPrograms.Contains(program, StringComparer.OrdinalIgnoreCase)) return false;

        var curl = string.Equals(program, "curl", StringComparison.OrdinalIgnoreCase);
        foreach (var argument in arguments)
        {
            var token = Normalize(argument);
            if (token.Length < 2 || token[0] != '-') continue;

            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                var equals = token.IndexOf('=');
                var option = equals > 2 ? token[..equals] : token;
                if (!string.Equals(option, curl ? "--config" : "--execute", StringComparison.OrdinalIgnoreCase)) continue;
                return true;
            }

            // Any transfer program other than curl is checked for wget's `e`. Curl's value options
            // are read from the short list here, not from the long-form `CurlValueOptions`.
            if (ShortBundleUsesConfigFile(token, curl ? 'K' : 'e', curl ? CurlShortValueOptions : WgetShortValueOptions)) return true;
        }

        return false;
    }

    private static bool ShortBundleUsesConfigFile(string token, char option, string[] valueOptions)
    {
        for (var i = 1; i < token.Length; i++)
        {
            var letter = token[i];
            if (letter == option) return true;
            // The letter is matched before the value-option check, so a bundle such as `-sK` is
            // found, but once a listed value option appears the rest of the bundle is its value
            // and scanning stops.
            if (valueOptions.Contains("-" + letter, StringComparer.Ordinal)) return false;
        }

        return false;
    }

    /// <summary>
    ///     Returns why a command starts a network listener, or null. Python and Ruby are checked for their built-in
    ///     HTTP servers, git for `git daemon`, and other programs by what they bind by default.
    /// </summary>
    private static string? StartsNetworkListener(string program, List<string> arguments)
    {
        var interpreter = Interpreter(program);
        // Interpreters are matched first, so a Python or Ruby command never reaches
        // `ListenerProgram`.
        if (interpreter is "python" or "python2" or "python3" or "pypy") return PythonHttpServer(program, interpreter, arguments);
        if (interpreter is "ruby" or "jruby") return RubyHttpServer(program, arguments);
        if (string.Equals(program, "git", StringComparison.OrdinalIgnoreCase) || string.Equals(program, "git-daemon", StringComparison.OrdinalIgnoreCase)) return GitDaemon(program, arguments);
        return ListenerProgram(program, arguments);
    }

    /// <summary>
    ///     Finds `python -m http.server` among the options. Python options that take a value (`-W ignore`, `-X utf8`)
    ///     make the next argument part of that option rather than the script, so it is stepped over.
    /// </summary>
    private static string? PythonHttpServer(string program, string interpreter, List<string> arguments)
    {
        // An interpreter with no entry has no value-taking options, so every option is read as a
        // bare flag.
        var interpreterOptions = InterpreterValueOptions.GetValueOrDefault(interpreter, []);
        for (var i = 0; i < arguments.Count; i++)
        {
            var token = Normalize(arguments[i]);
            if (token.StartsWith("-m", StringComparison.Ordinal))
            {
                var module = token[2..];
                var moduleAt = i + 1;
                if (module.Length == 0)
                {
                    // A trailing `-m` names no module, so it is no server.
                    if (i + 1 >= arguments.Count) return null;
                    module = Normalize(arguments[i + 1]);
                    moduleAt = i + 2;
                }

                // The module name is compared with case, so only the exact `http.server` counts.
                if (!string.Equals(module, "http.server", StringComparison.Ordinal)) return null;

                return HttpServerListener(program, arguments.Skip(moduleAt).ToList());
            }

            // Past the interpreter's own options, `-m` and the script name the module or file that commandeers the
            // rest, so nothing afterwards is an option of the interpreter.
            if (token.Length <= 1 || token[0] != '-') return null;
            // An interpreter option that takes a value also consumes the next argument, as in `-W
            // ignore -m http.server`.
            if (interpreterOptions.Contains(token, StringComparer.Ordinal)) i++;
        }

        return null;
    }

    /// <summary>
    ///     Finds an HTTP server among Ruby's options. `-r` / `--require` loads a module and `-e` / `--eval` runs code
    ///     inline; only loading `un` (as in `ruby -run -e httpd`) together with code that starts the server counts.
    /// </summary>
    private static string? RubyHttpServer(string program, List<string> arguments)
    {
        var serverModule = false;
        string? code = null;
        for (var i = 0; i < arguments.Count; i++)
        {
            var token = Normalize(arguments[i]);
            if (token.Length == 0) continue;

            var (name, value) = OptionParts(token);
            // `ruby -run` arrives as one token and splits into `-r` with the value `un`, which is
            // what the `"un"` match below relies on.
            if (name is "-r" or "--require")
            {
                var module = value ?? NextValue(arguments, ref i);
                // The check uses `|=` so that a later `-r` of some other module cannot clear an
                // earlier match for `un`.
                serverModule |= module is "run" or "un";
            }
            else if (name is "-e" or "--eval" && code is null)
            {
                code = value ?? NextValue(arguments, ref i);
            }
        }

        if (!serverModule || code is null || !StartsHttpServer(code)) return null;
        return ListenerReason(program);
    }

    /// <summary>
    ///     The code has to start with `httpd` or `http_server` as a whole word, so `http_server_config` is never a
    ///     server invocation.
    /// </summary>
    private static bool StartsHttpServer(string code)
    {
        var first = code.TrimStart();
        return ServerCommand(first, "http_server") || ServerCommand(first, "httpd");
    }

    private static bool ServerCommand(string code, string command) =>
        code.StartsWith(command, StringComparison.Ordinal) &&
        (code.Length == command.Length || (!char.IsLetterOrDigit(code[command.Length]) && code[command.Length] != '_'));

    /// <summary>
    ///     `http.server` binds every interface unless given a `--bind` address, so not naming an address exempts
    ///     nothing; only a loopback bind does. Asking for help, or operands that are not a port, mean no server.
    /// </summary>
    private static string? HttpServerListener(string program, List<string> arguments)
    {
        var asksForHelp = false;
        string? address = null;
        string? port = null;
        for (var i = 0; i < arguments.Count; i++)
        {
            var token = Normalize(arguments[i]);
            var (name, value) = OptionParts(token);
            if (name is "-b" or "--bind")
            {
                var raw = value ?? NextValue(arguments, ref i);
                if (raw is not null) address = Normalize(raw);
            }
            else if (name is "-d" or "--directory" or "-p" or "--protocol")
            {
                // The values of these options are consumed so that `-d /srv 8000` does not take
                // `/srv` as the port.
                if (value is null) NextValue(arguments, ref i);
            }
            else if (ExitFlags.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                asksForHelp = true;
            }
            else if (!(token.Length > 1 && token[0] == '-'))
            {
                // The server takes a single bare operand, the port, so a second one means this is not its command
                // line.
                if (port is not null) return null;
                port = token;
            }
        }

        // `&&` binds tighter than `||`. With no operand the server still listens on its default
        // port, but an operand that is not an integer means this is not the server's command line.
        if (asksForHelp || port is not null && !int.TryParse(port, out _)) return null;
        if (address is not null && IsLoopbackHost(address)) return null;
        return ListenerReason(program);
    }

    /// <summary>
    ///     `git daemon --listen=ADDRESS` and `--listen-address=ADDRESS` name the exposure the same way
    ///     <see cref="HttpServerListener"/>'s `--bind` does. Without one the daemon binds every interface, unless
    ///     `--inetd` makes it serve over stdin/stdout only. An argument carrying a shell metacharacter cannot be
    ///     bounded and is refused rather than guessed at.
    /// </summary>
    private static string? GitDaemon(string program, List<string> arguments)
    {
        // `git-daemon` is git's own binary, so `daemon` is put in front to read it the same way as `git daemon`.
        List<string> tokens = string.Equals(program, "git-daemon", StringComparison.OrdinalIgnoreCase)
            ? ["daemon", .. arguments]
            : arguments;
        var normalized = Regroup(tokens).Select(Bare).ToList();
        var operands = Operands(normalized, GitValueOptions);
        // The first operand after git's own options must be `daemon`. Any other subcommand is not
        // a listener.
        if (operands.Count == 0 || !string.Equals(operands[0], "daemon", StringComparison.OrdinalIgnoreCase)) return null;
        if (normalized.Any(token => ExitFlags.Contains(token, StringComparer.OrdinalIgnoreCase))) return null;
        // This check comes before any address is read, so a `--listen` value holding a `$` or
        // backtick is reported and never read as an address.
        if (normalized.Any(token => token.Contains('$') || token.Contains('`') || token.Contains('\u0001'))) return ListenerReason("git daemon");
        string? address = null;
        for (var i = 0; i < normalized.Count; i++)
        {
            var (name, value) = OptionParts(normalized[i]);
            if (name is "--listen" or "--listen-address")
            {
                address = (value ?? NextValue(normalized, ref i) ?? string.Empty).Trim('"', '\'');
                if (!IsLoopbackHost(address)) return ListenerReason("git daemon");
            }
        }

        // Every address named was loopback.
        if (address is not null) return null;
        return normalized.Any(token => string.Equals(token, "--inetd", StringComparison.OrdinalIgnoreCase)) ? null : ListenerReason("git daemon");
    }

    /// <summary>
    ///     Programs that listen on the network by themselves: ttyd, vncserver, x11vnc and xrdp bind every interface by
    ///     default, and guacd only counts when bound to an address other than loopback. Any other program is read by
    ///     <see cref="ServeListener"/>.
    /// </summary>
    private static string? ListenerProgram(string program, List<string> arguments)
    {
        if (string.Equals(program, "ttyd", StringComparison.OrdinalIgnoreCase)) return TtydListener(arguments);
        if (string.Equals(program, "vncserver", StringComparison.OrdinalIgnoreCase))
            return LocalhostListener("vncserver", arguments, [], ["-kill", "-localhost", "--kill", "--localhost"], false);
        if (string.Equals(program, "x11vnc", StringComparison.OrdinalIgnoreCase))
            return LocalhostListener("x11vnc", arguments, ["-listen", "--listen"], ["-localhost", "--localhost"], false);
        if (string.Equals(program, "xrdp", StringComparison.OrdinalIgnoreCase))
        {
            var helpOrVersion = arguments.Any(token => ExitFlags.Contains(Normalize(token), StringComparer.OrdinalIgnoreCase));
            return helpOrVersion ? null : ListenerReason(program);
        }

        if (string.Equals(program, "guacd", StringComparison.OrdinalIgnoreCase)) return LocalhostListener("guacd", arguments, ["-b", "--bind"], [], true);
        return ServeListener(program, arguments);
    }

    /// <summary>
    ///     ttyd binds every interface unless told otherwise with `--interface`, and a named interface may be a Unix
    ///     domain socket path. A bare operand is the command to run, which makes it a listener.
    /// </summary>
    private static string? TtydListener(List<string> arguments)
    {
        string? address = null;
        for (var i = 0; i < arguments.Count; i++)
        {
            var token = Normalize(arguments[i]);
            if (token.Length == 0) continue;

            var (name, value) = OptionParts(token);
            if (name is "-i" or "--interface")
            {
                address = value ?? NextValue(arguments, ref i);
            }
            else if (!token.StartsWith('-'))
            {
                // The decision is made at the first bare operand, the command ttyd runs. An
                // `--interface` given after it is never seen, and with no command at all there is
                // no listener.
                if (address is not null && (address.StartsWith('/') || IsLoopbackHost(address))) return null;
                return ListenerReason("ttyd");
            }
        }

        return null;
    }

    /// <summary>
    ///     vncserver and x11vnc bind every interface by default, so either a localhost flag or a loopback bind answers
    ///     it. guacd is the reverse: it binds loopback by default, so only a bind to another address makes it a
    ///     listener.
    /// </summary>
    private static string? LocalhostListener(string program, List<string> arguments, string[] bindOptions, string[] localhostFlags, bool defaultIsLoopback)
    {
        // A localhost flag or an exit flag anywhere in the arguments outranks any bind address.
        if (arguments.Any(token =>
        {
            var normalized = Normalize(token);
            return normalized is not null && normalized.Length > 0 && (localhostFlags.Contains(normalized, StringComparer.OrdinalIgnoreCase) || ExitFlags.Contains(normalized, StringComparer.OrdinalIgnoreCase));
        }))
            return null;

        string? address = null;
        for (var i = 0; i < arguments.Count; i++)
        {
            var token = Normalize(arguments[i]);
            if (token.Length == 0 || !token.StartsWith('-')) continue;

            foreach (var option in bindOptions)
            {
                // The bind address is either the next argument or joined to the option with `=`.
                if (string.Equals(token, option, StringComparison.OrdinalIgnoreCase))
                {
                    // A bind option at the end with no value leaves an empty address, which is not
                    // loopback, so it counts as a listener. A later bind option replaces an
                    // earlier one.
                    address = NextValue(arguments, ref i) ?? string.Empty;
                    continue;
                }

                if (token.StartsWith(option + "=", StringComparison.OrdinalIgnoreCase))
                {
                    address = token[(option.Length + 1)..];
                    continue;
                }

                // A short option may also carry its value joined without a separator, as in `-b0.0.0.0`.
                if (option.Length == 2 && token.Length > 2 && token.StartsWith(option, StringComparison.OrdinalIgnoreCase))
                {
                    address = token[2..];
                    continue;
                }
            }
        }

        if (address is not null) return IsLoopbackHost(address) ? null : ListenerReason(program);
        // With no bind address, the answer falls back to the program's default binding.
        return defaultIsLoopback ? null : ListenerReason(program);
    }

    /// <summary>
    ///     A subcommand that serves over the network (`http`, `sse`, `streamable-http`) together with a port option
    ///     is a listener. Only the first bare operand is read as the subcommand; a subcommand alone, or a port
    ///     option alone, is not.
    /// </summary>
    private static string? ServeListener(string program, List<string> arguments)
    {
        // Programs that `Interpreter` recognises are left to the interpreter checks, so a script
        // argument is never read as a serve subcommand.
        if (Interpreter(program) is not null) return null;

        string? subcommand = null;
        var hasPort = false;
        var skipNext = false;
        for (var i = 0; i < arguments.Count; i++)
        {
            if (skipNext) { skipNext = false; continue; }

            var token = Normalize(arguments[i]);
            // A lone `-` is an operand meaning standard input, not a subcommand.
            if (token.Length == 0 || token == "-") continue;

            if (token.StartsWith('-'))
            {
                var (name, attached) = OptionParts(token);
                if (!ServePortOptions.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                hasPort = true;
                // A separate port value is skipped so that `--port 8080 http` reads `http` and not
                // `8080` as the subcommand.
                skipNext = attached is null;
            }
            else if (subcommand is null)
            {
                subcommand = token;
            }
        }

        if (subcommand is null || !ServeSubcommands.Contains(subcommand, StringComparer.OrdinalIgnoreCase) || !hasPort) return null;
        return ListenerReason(program);
    }

    /// <summary>
    ///     Splits an option token into its name and value, for both the `--port 8080` and `--port=8080` spellings.
    ///     Short options carry their value joined directly, so `-p8080` splits after the option letter.
    /// </summary>
    private static (string Name, string? Value) OptionParts(string token)
    {
        if (token.StartsWith("--", StringComparison.Ordinal))
        {
            var equals = token.IndexOf('=');
            // `equals > 2` needs at least one name character after `--`, so `--=x` stays whole and
            // has no value.
            return equals > 2 ? (token[..equals], token[(equals + 1)..]) : (token, null);
        }

        // A short option's value starts right after its letter, so `-p8080` gives (`-p`, `8080`),
        // `-run` gives (`-r`, `un`) and a bundle such as `-sk` gives (`-s`, `k`).
        return token.Length > 2 ? ("-" + token[1], token[2..]) : (token, null);
    }

    private static string? NextValue(List<string> arguments, ref int index) =>
        index + 1 < arguments.Count ? Normalize(arguments[++index]) : null;

    private static string ListenerReason(string program) =>
        $"start a network listener that binds all interfaces with `{program}`";

    /// <summary>
    ///     Finds the remote endpoint named by <paramref name="token"/> for a program that talks over the network, or
    ///     null when the token names something local. Each program is checked against the forms its documentation
    ///     actually uses, rather than one shape fitting all.
    /// </summary>
    private static string? RemoteHost(string program, string token)
    {
        var url = UrlHost(token);
        if (url is not null && IsRemoteHost(url, HostPosition.Url)) return url;

        // A preceding `=` marks an option value, so an `@` right after it (`--data=@file`) is text rather than the
        // separator `user@host` uses, and is skipped over.
        var unquoted = Unquoted(token);
        var at = unquoted.IndexOf('@');
        // `at > 0` skips curl's leading `@file`, and the `=` check skips `--data=@file`. Only
        // `user@host` remains.
        if (at > 0 && unquoted[at - 1] != '=')
        {
            var host = HostPart(unquoted[(at + 1)..]);
            if (IsRemoteHost(host, HostPosition.UserAtHost)) return host;
        }

        var bare = HostPart(token);
        // The host part must be shorter than the token, and the token must contain a colon. So
        // `example.com:/tmp` yields `example.com`, while a plain `notes.txt` falls through to the
        // checks below.
        if (bare.Length < token.Length && token.Contains(':') &&
            (IsRemoteHost(bare, HostPosition.Bare) || RsyncRemoteHost(program, bare)))
            return bare;

        if (IsWildcardAddress(unquoted)) return unquoted;

        // curl, wget, and rsync accept an IPv4 address written as a single decimal number, so that form is read as
        // the address it names.
        if (TransferPrograms.Contains(program, StringComparer.OrdinalIgnoreCase))
        {
            var decimal_ = DecimalIpv4Literal(token);
            if (decimal_ is not null && !IsLoopbackHost(decimal_)) return decimal_;
        }

        if (!NetworkProgram(program) || !IsDottedHost(token, numeric: true) || IsLoopbackHost(token)) return null;
        return token;
    }

    /// <summary>
    ///     Reads an IPv4 address written as one decimal number (`167772165` for `10.0.0.5`). Numbers below 2^24,
    ///     whose first octet would be zero, are not read as addresses.
    /// </summary>
    private static string? DecimalIpv4Literal(string token)
    {
        // More than ten digits cannot fit a `uint`, so such tokens are turned away before parsing.
        if (token.Length == 0 || token.Length > 10 || !token.All(char.IsDigit)) return null;
        // Values below 16777216 (2^24) would have a first octet of 0 and are left as plain
        // numbers.
        if (!uint.TryParse(token, out var value) || value < 16777216u) return null;
        return $"{value >> 24 & 0xff}.{value >> 16 & 0xff}.{value >> 8 & 0xff}.{value & 0xff}";
    }

    private static bool NetworkProgram(string program) =>
        RemotePrograms.Contains(program, StringComparer.OrdinalIgnoreCase) ||
        TransferPrograms.Contains(program, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///     The authority of a URL-form endpoint (`https://host/path`, `ws://host/x`), or null when the token isn't
    ///     one. Matching is positional rather than by the token's overall shape, so a value that merely contains a URL
    ///     somewhere in the middle - `user@host://x`, `a:host://b` - is not mistaken for one.
    /// </summary>
    private static string? UrlHost(string token)
    {
        var scheme = token.IndexOf("://", StringComparison.Ordinal);
        if (scheme < 1 || !IsScheme(token[..scheme])) return null;

        var authority = token[(scheme + 3)..];
        var end = authority.IndexOfAny(['/', '?', '#']);
        if (end >= 0) authority = authority[..end];

        var at = authority.LastIndexOf('@');
        if (at >= 0) authority = authority[(at + 1)..];

        // Brackets are kept on an IPv6 host so that `IsIpv6` and `IsLoopbackHost` (`[::1]`)
        // recognise it. An unclosed bracket yields no host.
        if (authority.StartsWith('['))
        {
            var close = authority.IndexOf(']');
            return close > 0 ? authority[..(close + 1)] : null;
        }

        var colon = authority.IndexOf(':');
        return colon >= 0 ? authority[..colon] : authority;
    }

    private static bool IsScheme(string scheme) =>
        char.IsLetter(scheme[0]) && scheme.All(character =>
            char.IsLetterOrDigit(character) || character is '+' or '-' or '.');

    private static string HostPart(string value)
    {
        if (value.StartsWith('['))
        {
            var close = value.IndexOf(']');
            if (close > 0) return value[..(close + 1)];
        }

        var separator = value.IndexOfAny([':', '/', '?', '#']);
        return separator >= 0 ? value[..separator] : value;
    }

    /// <summary>
    ///     How a host is written determines what it is. A numeric or dotless name only counts where the syntax marks
    ///     it as a host, never as a bare operand.
    /// </summary>
    private static bool IsRemoteHost(string host, HostPosition position) =>
        host.Length > 0 && !IsLoopbackHost(host) &&
        (IsIpv4(host) || IsIpv6(host) || IsDottedHost(host, numeric: position != HostPosition.UserAtHost) ||
         (position != HostPosition.Bare && (IsNumericHost(host) || IsSingleLabelHost(host))));

    /// <summary>
    /// A dotted name counts when it has a letter. An all-digit one counts only when `numeric`
    /// allows it and no label is empty.
    /// </summary>
    private static bool IsDottedHost(string host, bool numeric) =>
        host.Contains('.') && host.All(character => char.IsLetterOrDigit(character) || character is '-' or '.') &&
        (host.Any(char.IsLetter) || (numeric && IsNumericHost(host)));

    private static bool IsNumericHost(string host) =>
        host.Split('.').All(label => label.Length > 0 && label.All(char.IsDigit));

    /// <summary>
    ///     A dotless name made of letters, digits and dashes. Such a name is only ever a host where the syntax singles
    ///     one out; elsewhere it is more likely a filename, a search pattern or a local path.
    /// </summary>
    private static bool IsSingleLabelHost(string host) =>
        !host.Contains('.') && host.Any(char.IsLetter) &&
        host.All(character => char.IsLetterOrDigit(character) || character == '-');

    /// <summary>
    ///     `rsync host:path` names a remote host that may have no dot, a form <see cref="IsSingleLabelHost"/> keeps out
    ///     of other programs' bare operands, so the allowance stays scoped to rsync.
    /// </summary>
    private static bool RsyncRemoteHost(string program, string host) =>
        string.Equals(program, "rsync", StringComparison.OrdinalIgnoreCase) && !IsLoopbackHost(host) && IsSingleLabelHost(host);

    /// <summary>
    ///     The bracketed RFC 3986 host-literal form of an IPv6 address.
    /// </summary>
    private static bool IsIpv6(string host) =>
        host.Length > 2 && host[0] == '[' && host[^1] == ']' &&
        System.Net.IPAddress.TryParse(host[1..^1], out var address)
        && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;

    private static bool IsIpv4(string host)
    {
        var octets = host.Split('.');
        // The address needs exactly four octets of one to three digits, each at most 255. Leading
        // zeros, as in `010`, are accepted.
        return octets.Length == 4 &&
               octets.All(octet => octet.Length > 0 && octet.Length <= 3 && octet.All(char.IsDigit) &&
                                   int.TryParse(octet, out var value) && value <= 255);
    }

    private static bool IsLoopbackHost(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
        host is "127.0.0.1" or "::1" or "[::1]" ||
        host.StartsWith("127.", StringComparison.Ordinal);

    /// <summary>
    ///     An address that stands for every interface.
    /// </summary>
    private static bool IsWildcardAddress(string host) => host is "0.0.0.0" or "::";

    /// <summary>
    ///     Whether a transfer program is told to upload a local file: `-T file`, `-d @file`, or `-F field=@file`.
    /// </summary>
    private static bool UploadsFile(string program, List<string> arguments)
    {
        if (!TransferPrograms.Contains(program, StringComparer.OrdinalIgnoreCase)) return false;

        for (var i = 0; i < arguments.Count; i++)
        {
            var token = Normalize(arguments[i]);
            if (token.Length < 2 || token[0] != '-' || token == "--") continue;

            var (name, attached) = OptionParts(token);
            var value = attached ?? string.Empty;
            // Any option without an attached value takes the next argument as its value when that
            // argument does not start with `-`, whether or not the option takes one.
            if (value.Length == 0 && i + 1 < arguments.Count && !arguments[i + 1].StartsWith('-'))
                value = Normalize(arguments[++i]);

            // Long option names ignore case. Short ones do not, since the same letter in upper and
            // lower case is a different option.
            var comparer = name.StartsWith("--", StringComparison.Ordinal) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            // A file option counts whatever its value is. A data option needs `@file` or
            // `field=@file`, and a form option only `field=@file`.
            if (UploadFileOptions.Any(option => string.Equals(option, name, comparer)) ||
                (UploadDataOptions.Any(option => string.Equals(option, name, comparer)) && (value.StartsWith('@') || FileValue(value))) ||
                (UploadFormOptions.Any(option => string.Equals(option, name, comparer)) && FileValue(value)))
                return true;
        }

        return false;
    }

    // `field=@path` uploads the file at `path` under the name `field`.
    private static bool FileValue(string value)
    {
        // The field name must be non-empty and the `=` must be followed by `@`, so `photo=@a.jpg`
        // counts and `=@a.jpg` does not.
        var at = value.IndexOf('=');
        return at > 0 && at + 1 < value.Length && value[at + 1] == '@';
    }
}
