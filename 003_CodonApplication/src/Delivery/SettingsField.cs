using System.Text.Json;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>One documented field: its name, type, nullability, and how it is applied.</summary>
public sealed record SettingsField(string Name, string Type, bool Nullable, string Description, Action<SettingsField, ProjectSettings, JsonElement> Apply);
