// Stand-in for the GitHub Copilot SDK (not served by NuGet here): the events a session raises to
// the handlers registered with CopilotSession.On, each carrying its Data. The stand-in raises the
// tool, assistant-message, sub-agent, error and idle events; the others exist for callers to match.
using GitHub.Copilot.Rpc;

namespace GitHub.Copilot;

public abstract class SessionEvent;

public abstract class SessionEvent<TData>(TData data) : SessionEvent
{
    public TData Data { get; } = data;
}

public sealed class SubagentStartedEvent(SubagentStartedData data) : SessionEvent<SubagentStartedData>(data);
public sealed class SubagentCompletedEvent(SubagentCompletedData data) : SessionEvent<SubagentCompletedData>(data);
public sealed class SubagentFailedEvent(SubagentFailedData data) : SessionEvent<SubagentFailedData>(data);
public sealed class AssistantMessageDeltaEvent(DeltaData data) : SessionEvent<DeltaData>(data);
public sealed class AssistantReasoningDeltaEvent(DeltaData data) : SessionEvent<DeltaData>(data);
public sealed class AssistantMessageEvent(AssistantMessageData data) : SessionEvent<AssistantMessageData>(data);
public sealed class ToolExecutionStartEvent(ToolExecutionStartData data) : SessionEvent<ToolExecutionStartData>(data);
public sealed class ToolExecutionCompleteEvent(ToolExecutionCompleteData data) : SessionEvent<ToolExecutionCompleteData>(data);
public sealed class SessionUsageInfoEvent(SessionUsageInfoData data) : SessionEvent<SessionUsageInfoData>(data);
public sealed class SessionMcpServerStatusChangedEvent(SessionMcpServerStatusChangedData data) : SessionEvent<SessionMcpServerStatusChangedData>(data);
public sealed class SessionMcpServersLoadedEvent(SessionMcpServersLoadedData data) : SessionEvent<SessionMcpServersLoadedData>(data);
public sealed class SessionErrorEvent(SessionErrorData data) : SessionEvent<SessionErrorData>(data);
public sealed class SessionIdleEvent : SessionEvent;

public sealed record SubagentStartedData(string? ToolCallId, string? AgentName, string? AgentDisplayName);
public sealed record SubagentCompletedData(string? ToolCallId, bool? Cancelled, TimeSpan? Duration, int? TotalToolCalls, long? TotalTokens);
public sealed record SubagentFailedData(string? ToolCallId, string Error);
public sealed record DeltaData(string? DeltaContent);
public sealed record AssistantMessageData(string? Content);
public sealed record ToolExecutionStartData(string? ToolCallId, string? ToolName, string? McpServerName, string? McpToolName, object? Arguments);
public sealed record ToolExecutionCompleteData(string? ToolCallId, bool Success, ToolExecutionResult? Result, ToolExecutionError? Error);
public sealed record ToolExecutionResult(string? Content, string? DetailedContent);
public sealed record ToolExecutionError(string Message);
public sealed record SessionUsageInfoData(long CurrentTokens, long TokenLimit);
public sealed record SessionMcpServerStatusChangedData(string ServerName, McpServerStatus Status, string? Error);
public sealed record SessionMcpServersLoadedData(IReadOnlyList<McpServerInfo> Servers);
public sealed record SessionErrorData(string? Message);
