/*
 * Answers the project-list query by resolving the current Git provider, fetching its projects and
 * mapping each to a ProjectSummary, keeping the provider's order.
 */
using System.Linq;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Providers;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Projects;

namespace Codon.Application.Projects;

/// <summary>All projects visible to the configured provider, in the order the provider returns them.</summary>
public sealed record ListProjectsQuery : IQuery<IReadOnlyList<ProjectSummary>>;

public sealed class ListProjectsQueryHandler : IQueryHandler<ListProjectsQuery, IReadOnlyList<ProjectSummary>>
{
    private readonly IGitProviderFactory _providers;

    public ListProjectsQueryHandler(IGitProviderFactory providers) => _providers = providers;

    public async Task<IReadOnlyList<ProjectSummary>> HandleAsync(ListProjectsQuery query, CancellationToken cancellationToken)
    {
        // The provider is resolved on each query rather than once at construction.
        IReadOnlyList<ExternalProject> projects = await _providers.Resolve().ListProjectsAsync(cancellationToken);
        var summaries = new List<ProjectSummary>();
        summaries.AddRange(projects.Select(ProjectSummaries.From));
        // An empty provider result yields an empty list; AsReadOnly hands callers a wrapper they
        // cannot add to.
        return summaries.AsReadOnly();
    }
}
