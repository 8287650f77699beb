namespace Codon.Application.Providers;

/// <summary>Where codon's projects come from. Implemented per source.</summary>
public interface IProjectSource
{
    /// <summary>Live projects from the source.</summary>
    Task<IReadOnlyList<ExternalProject>> ListProjectsAsync(CancellationToken cancellationToken = default);

    /// <summary>One project by its source id.</summary>
    Task<ExternalProject> GetProjectAsync(string projectId, CancellationToken cancellationToken = default);
}
