namespace Codon.Domain.Assistant;

/// <summary>Identifies one run of the assistant agent.</summary>
public readonly record struct AgentRunId(Guid Value)
{
    public static AgentRunId New() => new(Guid.CreateVersion7());
}

/// <summary>Identifies an assistant conversation.</summary>
public readonly record struct ConversationId(Guid Value);

public enum AgentRunStatus
{
    Queued,
    Running,
    Completed,
    Cancelled,
    Failed
}
