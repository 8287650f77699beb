using Codon.Domain.Assistant;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

/// <summary>Persistence for assistant runs: a row tracking one Copilot response's lifecycle and the live
/// Copilot session. Domain privacy keeps the row a stable handle while its synchronisation state is driven
/// entirely through behaviour.</summary>
public interface IAgentRunRepository
{
    /// <summary>
    /// Queues a new run. GetActiveAsync and HasActiveAsync see it only after the unit of work
    /// saves, so check HasActiveAsync before adding to keep one conversation run per project.
    /// </summary>
    void Add(AgentRun run);

    Task<AgentRun> GetAsync(AgentRunId id, CancellationToken cancellationToken = default);

    /// <summary>The conversation's in-flight run (queued or executing), or <c>null</c> — how the chat
    /// surface re-attaches after a reload rather than discovering the run from its final message.</summary>
    Task<AgentRun> GetActiveAsync(ConversationId conversationId, CancellationToken cancellationToken = default);

    /// <summary>True while the project has a conversation run in flight — the single-conversation guard
    /// (one conversation per project) that keeps this from ever spanning more than that one.</summary>
    Task<bool> HasActiveAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>Every ended run of the conversation — completed, interrupted, or failed, so including the
    /// cancelled ones — the turn scope the stored-copy erase strips personal copies from. Empty for a
    /// conversation that never ran.</summary>
    Task<IReadOnlyList<AgentRun>> ListEndedByConversationAsync(ConversationId conversationId, CancellationToken cancellationToken = default);

    /// <summary>Every run whose result has not been delivered — in flight and finished alike, so a
    /// provider-session creation that won the race against a reset still gets disconnected by the
    /// boot sweep rather than added to the registry afterwards.</summary>
    Task<IReadOnlyList<AgentRun>> ListPendingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes every run of the conversation in bulk, finished or not. Afterwards neither
    /// ListEndedByConversationAsync nor ListPendingAsync returns any of them.
    /// </summary>
    Task RemoveByConversationAsync(ConversationId conversationId, CancellationToken cancellationToken = default);
}
