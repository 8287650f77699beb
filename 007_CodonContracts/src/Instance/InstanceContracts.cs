/*
 * Request and result records for updating instance settings by key and for listing a provider's
 * model names.
 */
using System.Text.Json;

namespace Codon.Contracts.Instance;

/// <summary>
/// Each setting value is a raw JsonElement, so any JSON shape fits.
/// </summary>
public sealed record UpdateInstanceSettingsRequest(
    IReadOnlyDictionary<string, JsonElement> Settings);

public sealed record ListProviderModelsRequest(
    string? BaseUrl,
    string? ApiKey,
    bool Refresh);

public sealed record ProviderModelsResult(
    IReadOnlyList<string> Models,
    string? Message);
