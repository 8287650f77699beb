/*
 * Builds the overview row for one project. The handler checks access, then fetches the project
 * from the Git provider resolved at call time. If the project is found, it combines the project's
 * summary with local state from ProjectOverviewStateBuilder. A project the provider does not
 * return yields null rather than a row.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Application.Providers;

using Codon.Contracts.Projects;
using Codon.Domain.Common;

namespace Codon.Application.Projects;

/// <summary>
/// Returns the aggregate state for a single project.
/// </summary>
public sealed record GetProjectOverviewQuery(ProjectId ProjectId) : IQuery<ProjectOverviewRow?>;

/// <summary>
/// Enforces access before reading the project through the configured Git provider.
/// </summary>
public sealed class GetProjectOverviewQueryHandler : IQueryHandler<GetProjectOverviewQuery, ProjectOverviewRow?>
{
    private readonly IProjectAccessPolicy _access;
    private readonly IGitProviderFactory _providers;
    private readonly ProjectOverviewStateBuilder _stateBuilder;

    public GetProjectOverviewQueryHandler(
        IProjectAccessPolicy access,
        IGitProviderFactory providers,
        ProjectOverviewStateBuilder stateBuilder)
    {
        _access = access;
        _providers = providers;
        _stateBuilder = stateBuilder;
    }

    public async Task<ProjectOverviewRow?> HandleAsync(GetProjectOverviewQuery query, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        // The provider is resolved on each call, and the project is looked up by the ProjectId's
        // underlying value.
        var project = await _providers.Resolve().GetProjectAsync(query.ProjectId.Value, cancellationToken);
        if (project is null)
        {
            return null;
        }

        // State is built only after the provider returns the project, so a missing project skips
        // this work.
        var state = await _stateBuilder.BuildAsync(query.ProjectId, cancellationToken);

        return new ProjectOverviewRow(
            ProjectSummaries.From(project),
            state);
    }
}
