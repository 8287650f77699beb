namespace Codon.Application.Providers;

/// <summary>
/// The git provider contract. A concrete provider discovers and maps its own projects.
/// </summary>
public interface IGitProvider : IProjectSource
{
    /// <summary>Configuration type this provider implements (e.g. "codon.gitea"), for logs and health.</summary>
    string Type { get; }
}
