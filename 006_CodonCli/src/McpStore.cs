using System.Text.Json;

namespace Codon.Cli;

/// <summary>A command-line server the Copilot session is allowed to launch as an MCP server, from the config file.</summary>
internal sealed record McpServerEntry(
    string Key,
    string Command,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Env,
    bool Trusted = false);

/// <summary>
/// The MCP servers codon launches for a Copilot session, stored in <c>~/.codon/mcp.json</c>. Command-line servers are
/// untrusted until marked trusted.
/// </summary>
internal sealed class McpStore
{
    /// <summary>The shared JSON options: the file's camelCase names, matched without regard to case.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Where servers are stored by default: <c>~/.codon/mcp.json</c>.</summary>
    public static string DefaultConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codon", "mcp.json");

    /// <summary>The config file a store reads and writes.</summary>
    public string ConfigPath { get; }

    public McpStore(string? configPath = null) => ConfigPath = configPath ?? DefaultConfigPath;

    /// <summary>Every stored server, in a copy so later changes to the store do not affect the list; fails if the file is malformed.</summary>
    public IReadOnlyList<McpServerEntry> Load()
    {
        // A missing file is an empty list, not an error; the first Add creates it.
        if (!File.Exists(ConfigPath))
        {
            return [];
        }

        FileShape? shape;
        try
        {
            shape = JsonSerializer.Deserialize<FileShape>(File.ReadAllText(ConfigPath), JsonOptions);
        }
        catch (JsonException)
        {
            // Parse errors surface as InvalidDataException, the same type as a missing-field
            // error, so callers handle one kind of malformed file.
            throw new InvalidDataException("the file is not valid JSON");
        }

        // A file holding just null, or an object with no "servers", counts as no servers.
        List<Entry> entries = shape?.Servers ?? [];
        // JSON that omits a field still deserializes, leaving a null string, list or dictionary,
        // so such entries are rejected here before they reach McpServerEntry.
        if (entries.Any(server => string.IsNullOrEmpty(server.Key) || string.IsNullOrEmpty(server.Command) || server.Args is null || server.Env is null))
        {
            throw new InvalidDataException("a server entry is missing its key, command, args or env");
        }

        List<McpServerEntry> mcpServers = [];
        mcpServers.AddRange(entries.Select(server => new McpServerEntry(
            server.Key,
            server.Command,
            new List<string>(server.Args).AsReadOnly(),
            server.Env,
            server.Trusted)));
        return mcpServers.AsReadOnly();
    }

    /// <summary>Add a server, replacing an existing one with the same key but keeping its trust; true if the key is new.</summary>
    public bool Add(McpServerEntry entry)
    {
        // The key and command are checked before the file is read, so bad input fails without
        // touching it.
        ValidateKey(entry.Key);
        if (string.IsNullOrWhiteSpace(entry.Command))
        {
            throw new UsageException("a command is required after '--'");
        }
        // Every change reloads the file and rewrites it whole, so it always starts from the
        // current file contents rather than a cached list.
        List<McpServerEntry> servers = [.. Load()];
        // Keys match case-sensitively, so "Foo" and "foo" are separate servers.
        int existing = servers.FindIndex(server => server.Key == entry.Key);
        if (existing >= 0)
        {
            // The incoming entry's Trusted flag is ignored on replace, so re-adding a key never
            // changes its trust, even with a new command.
            servers[existing] = entry with { Trusted = servers[existing].Trusted };
        }
        else
        {
            servers.Add(entry);
        }
        Write(servers);
        return existing < 0;
    }

    /// <summary>Remove a server by key; false when there was none to remove.</summary>
    public bool Remove(string key)
    {
        List<McpServerEntry> servers = [.. Load()];
        int index = servers.FindIndex(server => server.Key == key);
        if (index < 0)
        {
            return false;
        }
        servers.RemoveAt(index);
        Write(servers);
        return true;
    }

    /// <summary>Mark a server trusted so codon launches it; false when there is no such server.</summary>
    public bool Trust(string key) => SetTrusted(key, true);

    /// <summary>Mark a server untrusted again; false when there is no such server.</summary>
    public bool Untrust(string key) => SetTrusted(key, false);

    /// <summary>Whether a key is something codon will store: at most 64 letters, digits, '-' and '_', starting with a letter or digit.</summary>
    public static bool IsValidKey(string key) =>
        key.Length is > 0 and <= 64 && char.IsLetterOrDigit(key[0]) && key.All(c => char.IsLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Shared by Trust and Untrust; the file is rewritten only when the key exists.
    /// </summary>
    private bool SetTrusted(string key, bool trusted)
    {
        List<McpServerEntry> servers = [.. Load()];
        int index = servers.FindIndex(server => server.Key == key);
        if (index < 0)
        {
            return false;
        }
        servers[index] = servers[index] with { Trusted = trusted };
        Write(servers);
        return true;
    }

    private void Write(IReadOnlyList<McpServerEntry> servers)
    {
        FileSecurity.CreateSecureDirectory(Path.GetDirectoryName(ConfigPath));
        // The file records use List and Dictionary, so the read-only views are copied back into
        // them.
        FileShape shape = new(servers.Select(server => new Entry(
            server.Key,
            server.Command,
            [.. server.Args],
            new Dictionary<string, string>(server.Env),
            server.Trusted)).ToList());
        FileSecurity.WriteSecureFile(ConfigPath, JsonSerializer.Serialize(shape, JsonOptions) + Environment.NewLine);
    }

    /// <summary>The same bar <see cref="IsValidKey"/> sets, as a <see cref="UsageException"/> the CLI can turn into a message.</summary>
    internal static void ValidateKey(string key)
    {
        if (!IsValidKey(key))
        {
            throw new UsageException($"invalid server key '{key}'; use letters, digits, '-' and '_', starting with a letter or digit");
        }
    }

    /// <summary>The stored file: an object holding the servers.</summary>
    private sealed record FileShape(List<Entry> Servers);

    /// <summary>One stored server, in the file's camelCase field names.</summary>
    private sealed record Entry(string Key, string Command, List<string> Args, Dictionary<string, string> Env, bool Trusted);
}
