namespace Codon.Domain.Assistant;

/// <summary>
/// What happened in an assistant run. Clients receive the member name as the event's kind, so the
/// names are the ones the clients switch on.
/// </summary>
public enum RunEventKind
{
    TextDelta,
    Reasoning,
    ToolStarted,
    ToolCompleted,
    SubAgentStarted,
    SubAgentDelta,
    SubAgentCompleted,
    QuestionAsked,
    QuestionAnswered,
    Info,
    Compaction,
    Error,
    Message,
    Completed,
}

/// <summary>
/// One durable progress event of an <see cref="AgentRun"/>. Seq orders the events within a run and
/// is assigned by the log when the event is appended.
/// </summary>
public sealed record RunEvent(
    AgentRunId RunId,
    long Seq,
    RunEventKind Kind,
    string? Text,
    string? ToolName,
    string? Data);
