namespace Codon.Contracts.Projects;

/// <summary>Read-only git provider configuration (no token material).</summary>
public sealed record GitProviderInfo(
    string Type,
    string BaseUrl);
