using System.Text.Json;

namespace Codon.Cli;

/// <summary>
/// Persists the logged-in worker server URL and token (ADR-035) as a small JSON
/// document at the user-local <c>~/.codon/config.json</c>. The directory and
/// file are ACL-restricted to the current user at creation so the token is never
/// readable by others. The resolved worker key is in-memory only — never written
/// to the file.
/// </summary>
internal static class AuthStore
{
    public static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codon", "config.json");

    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    /// <param name="Gateway">
    /// The delivery gateway URL (ADR-048). Null when none is pinned — the worker then
    /// uses the hosted gateway, or the server URL for a self-hosted worker whose
    /// server relays. The default value keeps older one-field configs readable.
    /// </param>
    public sealed record AuthConfig(string Server, string Token, string? Gateway = null);

    /// <summary>Loads the persisted auth, or null when none exists. Throws on a corrupt file.</summary>
    public static AuthConfig? Load()
    {
        // A missing file means "not logged in" and yields null. A file that exists but fails to
        // parse throws from the deserializer instead of reading as logged out.
        if (!File.Exists(ConfigPath))
            return null;

        var json = File.ReadAllText(ConfigPath);
        // Web defaults bind the camelCase keys case-insensitively. A file with no "gateway" key
        // gets the record's default of null.
        return JsonSerializer.Deserialize<AuthConfig>(json, _jsonOptions);
    }

    /// <summary>Persists the server URL, worker token, and (optional) delivery gateway, creating the directory with an ACL restricting it to the current user.</summary>
    public static void Save(string server, string token, string? gateway = null)
    {
        // The directory is locked before the file is written, so the temp file is never created in
        // a folder with wider permissions.
        FileSecurity.CreateSecureDirectory(Path.GetDirectoryName(ConfigPath)!);
        // The write is atomic (temp file → rename) so a concurrent reader of
        // the config never sees a half-written token.
        FileSecurity.WriteSecureFile(
            ConfigPath,
            JsonSerializer.Serialize(new AuthConfig(server, token, gateway), _jsonOptions) + Environment.NewLine);
    }

    /// <summary>Deletes the persisted auth. Returns whether a file was actually removed.</summary>
    public static bool Delete()
    {
        // The path is read once so the existence check and the delete act on the same value.
        var path = ConfigPath;
        if (!File.Exists(path))
            return false;

        File.Delete(path);
        return true;
    }
}
