
/*
 * Immutable records for a project overview: rows pair a project summary with its state, and change
 * events identify the project by its id alone.
 */
namespace Codon.Contracts.Projects;

public sealed record ProjectSummary(
    string Id,
    string Name,
    string PathWithNamespace,
    string Description,
    bool ServiceAccessible = true);

public sealed record ProjectOverviewRow(
    ProjectSummary Project,
    ProjectOverviewState State);

public sealed record ProjectOverviewChangedEvent(
    string ProjectId,
    ProjectOverviewState State);
