/*
 * Lists the projects the resolved Git provider returns, each paired with its local state. The
 * handler fetches the project list once and asks ProjectOverviewStateBuilder for all their states
 * in one call. It then builds one row per project in the provider's order.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Providers;

using Codon.Contracts.Projects;
using Codon.Domain.Common;

namespace Codon.Application.Projects;

/// <summary>
/// Returns a lean list of accessible projects together with their local state.
/// </summary>
public sealed record GetProjectsOverviewQuery : IQuery<IReadOnlyList<ProjectOverviewRow>>;

/// <summary>
/// Reads project metadata from the resolved provider and aggregates local state.
/// </summary>
public sealed class GetProjectsOverviewQueryHandler : IQueryHandler<GetProjectsOverviewQuery, IReadOnlyList<ProjectOverviewRow>>
{
    private readonly IGitProviderFactory _providers;
    private readonly ProjectOverviewStateBuilder _stateBuilder;

    public GetProjectsOverviewQueryHandler(IGitProviderFactory providers, ProjectOverviewStateBuilder stateBuilder)
    {
        _providers = providers;
        _stateBuilder = stateBuilder;
    }

    public async Task<IReadOnlyList<ProjectOverviewRow>> HandleAsync(
        GetProjectsOverviewQuery query,
        CancellationToken cancellationToken)
    {
        var projects = await _providers.Resolve().ListProjectsAsync(cancellationToken);

        // ProjectIds are made from each project's ExternalId, and the same construction serves
        // below as the lookup key, so each row finds the state built for its own project.
        var states = await _stateBuilder.BuildAsync(
            projects.Select(p => new ProjectId(p.ExternalId)).ToList(),
            cancellationToken);

        var result = new List<ProjectOverviewRow>();
        result.AddRange(
            projects.Select(p => new ProjectOverviewRow(
                ProjectSummaries.From(p),
                states[new ProjectId(p.ExternalId)])));
        return result;
    }
}
