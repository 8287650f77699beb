// Stand-in for the GitHub Copilot SDK (not served by NuGet here). No model is attached: a session
// plays a turn from a script instead. SendAsync starts the turn in the background and raises the
// SDK's events to the handlers registered with On(...).
//
// When the environment variable COPILOT_STANDIN_SCRIPT names a JSON file, the file is an array of
// steps, played in order:
//   {"tool": "read", "arguments": {"path": "a.txt"}}
//       calls the session's registered tool (SessionConfig.Tools) of that name with those
//       arguments: ToolExecutionStart, then ToolExecutionComplete with its real result, or with
//       Success=false and the error when it throws or no such tool is registered.
//   {"mcpServer": "files", "tool": "search", "arguments": {...}}
//       calls tool "search" of the MCP server configured as "files" (SessionConfig.McpServers):
//       the call first goes to OnPermissionRequest as a PermissionRequestMcp; a rejected call
//       completes with Success=false and the reason, an approved one runs on the server (stdio).
//   {"message": "text"}
//       an assistant message: AssistantMessageDelta, then AssistantMessage.
//   {"agent": "reviewer", "message": "text"}
//       the custom agent of that name (SessionConfig.CustomAgents) answers with the text:
//       SubagentStarted, AssistantMessageDelta, SubagentCompleted (SubagentFailed when no such agent).
// Then SessionIdle. Without the variable the turn is one AssistantMessage saying that no model is
// attached, then SessionIdle. A script that cannot be read ends the turn with SessionError.
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace GitHub.Copilot;

public sealed class MessageOptions
{
    public string Prompt { get; set; } = string.Empty;
}

public sealed class CopilotSession : IAsyncDisposable
{
    public const string ScriptVariable = "COPILOT_STANDIN_SCRIPT";

    private readonly List<Action<SessionEvent>> _handlers = [];
    private readonly CancellationTokenSource _closing = new();
    private Task _turn = Task.CompletedTask;
    private int _calls;

    internal CopilotSession(string sessionId, SessionConfigBase config)
    {
        SessionId = sessionId;
        Config = config;
    }

    public string SessionId { get; }

    internal SessionConfigBase Config { get; }

    public IDisposable On(Action<SessionEvent> handler)
    {
        lock (_handlers)
        {
            _handlers.Add(handler);
        }
        return new Subscription(() => { lock (_handlers) { _handlers.Remove(handler); } });
    }

    public Task SendAsync(MessageOptions options, CancellationToken cancellationToken)
    {
        var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _closing.Token);
        _turn = Task.Run(async () =>
        {
            using (linked)
            {
                await PlayAsync(linked.Token);
            }
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        _closing.Cancel();
        // PlayAsync catches every failure, so the turn ends without throwing.
        await _turn;
        _closing.Dispose();
    }

    private async Task PlayAsync(CancellationToken cancellationToken)
    {
        try
        {
            var path = Environment.GetEnvironmentVariable(ScriptVariable);
            if (string.IsNullOrEmpty(path))
            {
                Raise(new AssistantMessageEvent(new(
                    $"No model is attached to this GitHub Copilot SDK stand-in; set {ScriptVariable} to a JSON file of steps to play a turn.")));
            }
            else
            {
                using var script = JsonDocument.Parse(await File.ReadAllTextAsync(path, cancellationToken));
                foreach (var step in script.RootElement.EnumerateArray())
                {
                    await PlayStepAsync(step, cancellationToken);
                }
            }
            Raise(new SessionIdleEvent());
        }
        catch (Exception ex)
        {
            Raise(new SessionErrorEvent(new(ex.Message)));
        }
    }

    private async Task PlayStepAsync(JsonElement step, CancellationToken cancellationToken)
    {
        string? Field(string name) => step.TryGetProperty(name, out var value) ? value.GetString() : null;
        var message = Field("message") ?? string.Empty;
        var callId = $"call_{++_calls}";
        if (Field("tool") is not { } tool)
        {
            if (Field("agent") is { } agent)
            {
                PlayAgent(callId, agent, message);
                return;
            }
            Raise(new AssistantMessageDeltaEvent(new(message)));
            Raise(new AssistantMessageEvent(new(message)));
            return;
        }

        var server = Field("mcpServer");
        JsonElement? arguments = step.TryGetProperty("arguments", out var given) ? given.Clone() : null;
        Raise(new ToolExecutionStartEvent(new(callId, server is null ? tool : null, server, server is null ? null : tool, arguments)));
        try
        {
            var result = server is null
                ? await InvokeToolAsync(tool, arguments, cancellationToken)
                : await CallMcpToolAsync(server, tool, arguments, cancellationToken);
            Raise(new ToolExecutionCompleteEvent(new(callId, true, new(result, null), null)));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            Raise(new ToolExecutionCompleteEvent(new(callId, false, null, new(ex.Message))));
        }
    }

    private async Task<string?> InvokeToolAsync(string name, JsonElement? arguments, CancellationToken cancellationToken)
    {
        var function = Config.Tools?.OfType<AIFunction>().FirstOrDefault(tool => tool.Name == name)
            ?? throw new InvalidOperationException($"No tool named '{name}' is registered with this session.");
        var values = arguments?.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value) ?? [];
        var result = await function.InvokeAsync(new AIFunctionArguments(values), cancellationToken);
        return result is JsonElement { ValueKind: JsonValueKind.String } text ? text.GetString() : result?.ToString();
    }

    private async Task<string> CallMcpToolAsync(string server, string tool, JsonElement? arguments, CancellationToken cancellationToken)
    {
        if (Config.McpServers?.TryGetValue(server, out var config) != true || config is not McpStdioServerConfig stdio)
        {
            throw new InvalidOperationException($"No MCP server named '{server}' is configured for this session.");
        }
        var request = new PermissionRequestMcp { ServerName = server, ToolName = tool, Args = arguments };
        var decision = Config.OnPermissionRequest is { } ask
            ? await ask(request, cancellationToken)
            : PermissionDecision.ApproveOnce();
        return decision.Approved
            ? await McpStdioCall.CallAsync(stdio, tool, arguments, cancellationToken)
            : throw new InvalidOperationException(decision.Reason);
    }

    private void PlayAgent(string callId, string name, string message)
    {
        var agent = Config.CustomAgents?.FirstOrDefault(candidate => candidate.Name == name);
        Raise(new SubagentStartedEvent(new(callId, name, agent?.DisplayName)));
        if (agent is null)
        {
            Raise(new SubagentFailedEvent(new(callId, $"No custom agent named '{name}' is configured for this session.")));
            return;
        }
        Raise(new AssistantMessageDeltaEvent(new(message)));
        Raise(new SubagentCompletedEvent(new(callId, false, null, null, null)));
    }

    private void Raise(SessionEvent sessionEvent)
    {
        Action<SessionEvent>[] handlers;
        lock (_handlers)
        {
            handlers = [.. _handlers];
        }
        foreach (var handler in handlers)
        {
            handler(sessionEvent);
        }
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
