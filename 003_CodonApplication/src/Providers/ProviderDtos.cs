/*
 * Holds the provider settings and the shapes of external projects and users.
 */
namespace Codon.Application.Providers;

public sealed class ProviderOptions
{
    public const string SectionName = "Provider";
    /// <summary>
    /// These are constants, so the section name and the 15-second timeout cannot be changed through
    /// settings. The string properties start empty rather than null.
    /// </summary>
    public const int RequestTimeoutSeconds = 15;

    public string Type { get; init; } = string.Empty;
    public string BaseUrl { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public string Secret { get; init; } = string.Empty;
    public string ServiceToken { get; init; } = string.Empty;
}

public sealed record ExternalProject(string ExternalId, string Name, string PathWithNamespace, string? Description, bool ServiceAccessible = true);

public sealed record ExternalUser(string ExternalId, string Username, string? AvatarUrl);
