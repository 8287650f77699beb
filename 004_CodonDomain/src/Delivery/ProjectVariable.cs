using System.Text.RegularExpressions;
using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// NAME = VALUE environment variable injected into <b>every</b> spawned process (spec v2 Q): agent
/// LLM subprocesses and their tool subprocesses alike, host or container. A job's own
/// <see cref="Job.Environment"/> wins over a same-named variable. Values are stored encrypted —
/// same data-protection purpose as <see cref="ProviderCredential"/>; marked <see cref="Masked"/>
/// they never leave the server except under the same grants that manage them.
/// </summary>
public sealed partial class ProjectVariable : IProjectScoped
{
    private ProjectVariable() { }

    public ProjectId ProjectId { get; private init; }

    public string Key { get; private init; }

    public string Value { get; private set; }

    public bool Masked { get; private set; }

    public DateTimeOffset UpdatedAt { get; private set; }

    // Reserved: overriding these would break dedicated-home isolation and path resolution for
    // every process codon spawns, so they can never be set as a project variable.
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "PATH", "HOME", "HOSTNAME", "LD_PRELOAD", "LD_LIBRARY_PATH", "IFS",
    };

    /// <summary>
    /// The value must already be encrypted. The key goes through NormalizeKey, the same check
    /// callers can run on their own.
    /// </summary>
    public static ProjectVariable Create(ProjectId projectId, string key, string encryptedValue, bool masked) =>
        new()
        {
            ProjectId = projectId,
            Key = NormalizeKey(key),
            Value = Guard.NotBlank(encryptedValue, nameof(encryptedValue)),
            Masked = masked,
            UpdatedAt = DateTimeOffset.UtcNow,
        };

    /// <summary>Updates the encrypted value (the service encrypts before calling) and flag.</summary>
    public void Update(string encryptedValue, bool masked)
    {
        // The key never changes after Create; only the value, the mask flag and the timestamp
        // move.
        Value = Guard.NotBlank(encryptedValue, nameof(encryptedValue));
        Masked = masked;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Trims and validates a variable name; rejects reserved names.</summary>
    public static string NormalizeKey(string key)
    {
        var name = Guard.NotBlank(key, nameof(key)).Trim();
        // Length is tested after trimming, so padding never counts. "_A1" and "A_B" pass; "1A",
        // "MY-VAR" and a 129-character name throw. Only ASCII letters, digits and underscore
        // match.
        if (name.Length > 128 || !KeyPattern().IsMatch(name))
            throw new DomainException(
                "A variable name must be 1–128 characters of letters, digits and underscore, and may not start with a digit.");
        // The Reserved set uses ordinal comparison, so only the exact upper-case spellings listed
        // are refused.
        if (Reserved.Contains(name)) throw new DomainException($"'{name}' is reserved and cannot be used as a variable name.");
        return name;
    }

    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex KeyPattern();
}
