namespace Codon.Application.Assistant;

/// <summary>
/// Composes the two sources of truth into one activity state: runner state (`agent_runs`) and the
/// operator's pending question (in-process coordinator). Running while question ⇒ AwaitingInput.
/// Kept here (not in Infrastructure) because it only depends on Application ports.
/// </summary>
public static class AssistantActivitySource
{
    /// <summary>
    /// Runner state from the repository comes first. Without an active run, a pending question
    /// still reports Idle.
    /// </summary>
    public static async Task<Contracts.Assistant.AssistantActivityState> DeriveAsync(
        IAgentRunRepository runs,
        IAssistantQuestionCoordinator coordinator,
        Domain.Common.ProjectId projectId,
        CancellationToken cancellationToken = default)
    {
        var active = await runs.HasActiveAsync(projectId, cancellationToken);
        if (!active)
            return Contracts.Assistant.AssistantActivityState.Idle;

        // The coordinator is in-process, so its pending question is read only after the repository
        // says a run is active.
        return coordinator.HasPendingQuestion(projectId)
            ? Contracts.Assistant.AssistantActivityState.WaitingForAnswer
            : Contracts.Assistant.AssistantActivityState.Working;
    }
}
