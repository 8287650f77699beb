namespace Codon.Agents;

/// <summary>
/// Only derived records exist; events with equal fields compare equal.
/// </summary>
public abstract record AgentEvent;

public sealed record AgentSessionStarted(string SessionId) : AgentEvent;

public sealed record AgentTextDelta(string Text) : AgentEvent;

public sealed record AgentReasoningDelta(string Text) : AgentEvent;

public sealed record AgentToolStarted(string ToolName, string Arguments) : AgentEvent;

/// <summary>
/// Emitted when a completed tool invocation is observed.
/// </summary>
public sealed record AgentToolCompleted(string ToolName, bool Success, string Detail) : AgentEvent;
/// <summary>
/// Emits complete assistant message delivered from the agent backend.
/// </summary>
public sealed record AgentMessageCompleted(string Text) : AgentEvent;
/// <summary>
/// Emits context window usage updates from the agent backend.
/// </summary>
public sealed record AgentContextUsage(long UsedTokens, long LimitTokens) : AgentEvent;
/// <summary>
/// Emits the start of a sub-agent execution.
/// </summary>
public sealed record AgentSubAgentStarted(string CallId, string DisplayName) : AgentEvent;
/// <summary>
/// Emits stream updates from a running sub-agent.
/// </summary>
public sealed record AgentSubAgentDelta(string CallId, string Text) : AgentEvent;
/// <summary>
/// Emits completion of a sub-agent execution.
/// </summary>
public sealed record AgentSubAgentCompleted(string CallId) : AgentEvent;
/// <summary>
/// Emits a non-fatal warning message surfaced by the agent backend or SDK.
/// </summary>
public sealed record AgentWarning(string Text) : AgentEvent;
/// <summary>
/// Emits an agent-backend failure message.
/// </summary>
public sealed record AgentFailed(string Message) : AgentEvent;
/// <summary>
/// Emits end of the current agent response/turnaround.
/// </summary>
public sealed record AgentTurnCompleted : AgentEvent;
