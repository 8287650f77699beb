using Codon.Domain.Assistant;

namespace Codon.Application.Assistant;

/// <summary>Process-local cancellation registry for executing assistant runs.</summary>
public interface IAgentRunCanceller
{
    CancellationToken Register(AgentRunId runId);
    void Cancel(AgentRunId runId);
    /// <summary>
    /// Call when the run ends, so its registration does not linger.
    /// </summary>
    void Complete(AgentRunId runId);
}
