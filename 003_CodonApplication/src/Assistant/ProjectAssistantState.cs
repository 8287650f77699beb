/*
 * Reports a project's assistant activity after an access check: Idle with no active run,
 * WaitingForAnswer when a run is active and the coordinator holds a pending question, otherwise
 * Working.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Assistant;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

public sealed record ProjectAssistantStateQuery(ProjectId ProjectId) : IQuery<AssistantActivityState>;

public sealed class ProjectAssistantStateQueryHandler(
    IAgentRunRepository runs,
    IAssistantQuestionCoordinator coordinator,
    IProjectAccessPolicy access) : IQueryHandler<ProjectAssistantStateQuery, AssistantActivityState>
{
    public async Task<AssistantActivityState> HandleAsync(
        ProjectAssistantStateQuery query,
        CancellationToken cancellationToken)
    {
        // The check runs before the run repository or coordinator is consulted.
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        return await AssistantActivitySource.DeriveAsync(runs, coordinator, query.ProjectId, cancellationToken);
    }
}
