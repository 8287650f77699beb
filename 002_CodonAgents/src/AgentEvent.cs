namespace Codon.Agents;

/// <summary>
/// Only derived records exist; events with equal fields compare equal.
/// </summary>
public abstract record AgentEvent;

public sealed record AgentSessionStarted(string SessionId) : AgentEvent;

public sealed record AgentTextDelta(string Text) : AgentEvent;

public sealed record AgentReasoningDelta(string Text) : AgentEvent;

public sealed record AgentToolStarted(string ToolName, string Arguments) : AgentEvent;
