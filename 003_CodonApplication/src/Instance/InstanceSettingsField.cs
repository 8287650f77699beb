using System.Text.Json;
using Codon.Application.Agents;
using Codon.Application.Delivery;
using Codon.Application.Diagnostics;
using Codon.Application.Providers;
using Codon.Application.Security;
using Codon.Application.Storage;
using Codon.Domain.Instance;

namespace Codon.Application.Instance;

/// <summary>
/// One setting: a typed, displayable entry with its section, name, label, type, and
/// whether it is secret or needs a restart, plus delegates that read, default and apply
/// its value.
/// </summary>
/// <param name="Read">Reads the current value from an <see cref="InstanceSettings"/> row.</param>
/// <param name="Default">The bootstrap value the setting falls back to.</param>
/// <param name="Apply">
/// Copies a value, given as raw JSON, onto the <see cref="InstanceSettings"/> row.
/// </param>
public sealed record InstanceSettingsField(
    string Section,
    string Name,
    string Label,
    string Type,
    bool Secret,
    bool RestartRequired,
    Func<InstanceSettings, object?> Read,
    Func<object?> Default,
    Action<InstanceSettingsField, InstanceSettings, JsonElement> Apply);
