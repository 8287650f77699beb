namespace Codon.Cli;

/// <summary>
/// <c>codon mcp add|list|remove|trust|untrust</c> — manages the managed MCP host's
/// server catalog without hand-editing the config file. MCP servers are a concern of a
/// connected worker: the managed host loads the catalog when the worker session that serves
/// it is established. Configure while no worker session is serving;
/// <c>codon logout</c> then log in picks the new catalog up.
/// </summary>
internal static class McpCommand
{
    /// <summary>
    /// A fixed mask, so the output reveals neither the value nor its length.
    /// </summary>
    private const string Mask = "••••••";

    public static int Execute(string[] rest, string? configPath = null)
    {
        if (rest.Length == 0)
            throw new UsageException("usage: codon mcp <add|list|remove|trust|untrust>");

        // On a one-element array, rest[1..] is empty, so each subcommand reports its own usage
        // message.
        return rest[0] switch
        {
            "add" => Add(rest[1..], configPath),
            "list" => List(configPath),
            "remove" => Remove(rest[1..], configPath),
            "trust" => SetTrust(rest[1..], configPath, trusted: true),
            "untrust" => SetTrust(rest[1..], configPath, trusted: false),
            _ => throw new UsageException($"unknown mcp command '{rest[0]}'"),
        };
    }

    private static int Add(string[] args, string? configPath)
    {
        // <key> [--env KEY=VALUE ...] -- <command> [args ...]
        var separator = Array.IndexOf(args, "--");
        // A separator at -1 means there is no "--", and at 0 there is no key before it. Fewer than
        // two elements from the separator on means no command follows. For example,
        // ["k","--","node"] passes: 3 - 1 = 2.
        if (separator <= 0 || args.Length - separator < 2)
            throw new UsageException("usage: codon mcp add <key> [--env KEY=VALUE] -- <command> [args]");

        var key = args[0];
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only the arguments between the key and "--" are parsed as options. Everything after "--"
        // goes to the command verbatim, even text that looks like "--env".
        for (var i = 1; i < separator; i++)
        {
            var arg = args[i];
            if (arg == "--env")
            {
                // The value must come before "--". This way "--env -- cmd" is rejected rather than
                // consuming the separator as the pair.
                if (i + 1 >= separator)
                    throw new UsageException("--env requires KEY=VALUE");
                AssignEnv(env, args[++i]);
            }
            else if (arg.StartsWith("--env=", StringComparison.Ordinal))
            {
                AssignEnv(env, arg["--env=".Length..]);
            }
            else
            {
                throw new UsageException(
                    $"unexpected argument '{arg}'; usage: codon mcp add <key> [--env KEY=VALUE] -- <command> [args]");
            }
        }

        var command = args[separator + 1];
        // The key is validated after parsing, before the store is touched.
        McpStore.ValidateKey(key);
        // Every add builds the entry with Trusted set to false.
        var entry = new McpServerEntry(key, command, args[(separator + 2)..], env, Trusted: false);

        var store = new McpStore(configPath);
        try
        {
            _ = store.Load(); // validate the existing catalog before mutating it
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An unreadable config must never be saved over — the existing entries would
            // be gone for good. Surface the corruption instead, named and recoverable.
            Console.Error.WriteLine($"Could not read {store.ConfigPath}: {ex.Message}");
            return 1;
        }

        // The wording follows Add's result: true prints "Added", false prints "Updated".
        var added = store.Add(entry);
        Console.WriteLine(
            $"{(added ? "Added" : "Updated")} MCP server '{key}': {DisplayCommand(entry)}");
        PrintEnv(entry);
        return 0;
    }

    private static int List(string? configPath)
    {
        var store = new McpStore(configPath);
        McpServerEntry[] servers;
        try
        {
            servers = store.Load().ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine($"Could not read {store.ConfigPath}: {ex.Message}");
            return 1;
        }

        if (servers.Length == 0)
        {
            Console.WriteLine("No MCP servers configured. Add one with 'codon mcp add <key> -- <command> [args]'.");
            return 0;
        }

        foreach (var server in servers)
        {
            // Resolution runs at list time against the current PATH, so the status can change
            // without editing the catalog.
            var present = ResolveCommand(server.Command) is not null;
            // Prints "ok" or "command not found", with ", trusted" appended for a trusted server.
            Console.WriteLine($"{server.Key}  ({(server.Trusted ? (present ? "ok" : "command not found") + ", trusted" : present ? "ok" : "command not found")})");
            Console.WriteLine($"  command: {DisplayCommand(server)}");
            PrintEnv(server);
        }
        return 0;
    }

    private static int Remove(string[] args, string? configPath)
    {
        if (args.Length != 1)
            throw new UsageException("usage: codon mcp remove <key>");

        var store = new McpStore(configPath);
        bool removed;
        try
        {
            // Remove loads the catalog itself, so a read failure is reported here in the same way
            // as for add and list.
            removed = store.Remove(args[0]);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine($"Could not read {store.ConfigPath}: {ex.Message}");
            return 1;
        }

        if (!removed)
        {
            Console.Error.WriteLine(
                $"No MCP server named '{args[0]}'. Run 'codon mcp list' to see the configured servers.");
            return 1;
        }

        Console.WriteLine($"Removed MCP server '{args[0]}'.");
        return 0;
    }

    private static int SetTrust(string[] args, string? configPath, bool trusted)
    {
        var verb = trusted ? "trust" : "untrust";
        if (args.Length != 1)
            throw new UsageException($"usage: codon mcp {verb} <key>");

        var key = args[0];
        var store = new McpStore(configPath);
        bool updated;
        try
        {
            updated = trusted ? store.Trust(key) : store.Untrust(key);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine($"Could not read {store.ConfigPath}: {ex.Message}");
            return 1;
        }

        if (!updated)
        {
            // Lists the configured keys so a mistyped name can be spotted.
            var configured = store.Load().Select(server => server.Key).ToArray();
            Console.Error.WriteLine(configured.Length == 0
                ? $"No MCP server named '{key}'; no MCP servers are configured. Add one with 'codon mcp add <key> -- <command> [args]'."
                : $"No MCP server named '{key}'; the configured servers are {string.Join(", ", configured)}.");
            return 1;
        }

        Console.WriteLine(trusted
            ? $"Trusted MCP server '{key}': its tool calls now run without asking."
            : $"Untrusted MCP server '{key}': its tool calls are held for your approval again.");
        return 0;
    }

    private static void AssignEnv(Dictionary<string, string> env, string pair)
    {
        var equals = pair.IndexOf('=');
        // Rejects a missing '=', an empty name ("=V") and an empty value ("K="). The split is at
        // the first '=', so "K=a=b" stores "a=b".
        if (equals <= 0 || equals == pair.Length - 1)
            throw new UsageException($"--env expects KEY=VALUE, got '{pair}'");
        var name = pair[..equals];
        // Singular secret storage per server — a duplicate is almost certainly a typo.
        if (!env.TryAdd(name, pair[(equals + 1)..]))
            throw new UsageException($"duplicate --env key '{name}'");
    }

    /// <summary>Command line as it would be typed, rendered without .NET argument quoting.</summary>
    private static string DisplayCommand(McpServerEntry server) =>
        string.Join(" ", new[] { server.Command }.Concat(server.Args));

    /// <summary>
    /// Lists the stored environment variables by name only. Values are never rendered
    /// here — any environment variable can hold a secret (an API key, token, or password),
    /// and the catalog is meant to be viewable and shareable without exposing them.
    /// </summary>
    private static void PrintEnv(McpServerEntry server)
    {
        if (server.Env.Count == 0)
            return;

        Console.WriteLine(
            $"  env:     {string.Join(", ", server.Env.Keys.Select(key => $"{key}={Mask}"))}");
    }

    /// <summary>
    /// Resolves a catalog command: a path is checked directly; a bare name is searched
    /// through <c>PATH</c>. Returns the resolved path, or null when nothing executable is there.
    /// </summary>
    private static string? ResolveCommand(string command)
    {
        // Treated as a path when it contains a separator, or on Windows when it starts with a
        // drive prefix such as "C:".
        if (command.Contains('/') || command.Contains('\\') ||
             (OperatingSystem.IsWindows() && command.Length > 1 && char.IsLetter(command[0]) && command[1] == ':'))
        {
            return FirstExisting([command]);
        }

        // An unset PATH yields no candidates, and the result is then null.
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        return FirstExisting(path
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory, command))
            .ToArray());
    }

    private static string? FirstExisting(string[] candidates)
    {
        // On Windows each candidate is tried as given when it already has an extension, then with
        // every PATHEXT suffix in order, with a fixed list when PATHEXT is unset. Elsewhere the
        // single empty suffix checks the candidate as it is.
        var extensions = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT;.COM")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [""];
        foreach (var candidate in candidates)
        {
            foreach (var extension in OperatingSystem.IsWindows() && Path.HasExtension(candidate) ? extensions.Prepend("") : extensions)
            {
                var path = candidate + extension;
                if (!File.Exists(path))
                    continue;
                // On Windows, existence alone counts, because there is no execute bit to check.
                if (OperatingSystem.IsWindows())
                    return path;
                var mode = File.GetUnixFileMode(path);
                // Only the owner execute bit is tested. Group and other execute bits are ignored.
                if ((mode & UnixFileMode.UserExecute) != 0)
                    return path;
            }
        }
        return null;
    }
}
