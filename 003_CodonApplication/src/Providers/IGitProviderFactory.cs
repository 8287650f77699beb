namespace Codon.Application.Providers;

/// <summary>Resolves the configured git provider.</summary>
public interface IGitProviderFactory
{
    /// <summary>The configured provider for the current request or scope.</summary>
    IGitProvider Resolve();
}
