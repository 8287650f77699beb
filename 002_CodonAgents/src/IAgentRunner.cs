namespace Codon.Agents;

/// <summary>
/// Runs an agent and surfaces its progress as a stream of events.
/// </summary>
public interface IAgentRunner
{
    /// <summary>
    /// Events arrive as the run proceeds, so callers consume them with await foreach.
    /// </summary>
    IAsyncEnumerable<AgentEvent> RunAsync(AgentRunRequest request, CancellationToken cancellationToken = default);
}
