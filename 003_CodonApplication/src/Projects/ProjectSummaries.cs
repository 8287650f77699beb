using Codon.Application.Providers;
using Codon.Contracts.Projects;

namespace Codon.Application.Projects;

/// <summary>Maps a provider project to the wire shape every source-control surface returns — identical wherever a project appears, so a client never special-cases the surface it came from.</summary>
public static class ProjectSummaries
{
    /// <summary>
    /// Fields pass through unchanged. The arguments are positional, so their order must match
    /// ProjectSummary's constructor.
    /// </summary>
    public static ProjectSummary From(ExternalProject project) =>
        new(project.ExternalId, project.Name, project.PathWithNamespace, project.Description, project.ServiceAccessible);
}
