/*
 * Response shapes that list instance settings, each pairing its effective and default values as
 * raw JSON with secret, restart and override flags.
 */
using System.Text.Json;

namespace Codon.Contracts.Instance;

public sealed record InstanceSettingsView(IReadOnlyList<InstanceSettingView> Settings);

public sealed record InstanceSettingView(
    string Section,
    string Name,
    string Label,
    string Type,
    bool Secret,
    bool RestartRequired,
    JsonElement Effective,
    JsonElement Default,
    bool Overridden);
