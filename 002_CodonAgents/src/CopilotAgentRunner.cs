using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using Codon.Application.Agents;
using Codon.Application.Instance;
using GitHub.Copilot;
using GitHub.Copilot.Rpc;

namespace Codon.Agents;

/// <summary>
/// Drives the GitHub Copilot SDK session lifecycle for an agent run and projects its events onto
/// the backend's <see cref="AgentEvent"/> stream. Captures the SDK's stable session id into an
/// <see cref="AgentSessionStarted"/> event so the caller can persist it for later resume.
/// </summary>
public sealed class CopilotAgentRunner : IAgentRunner
{
    /// <summary>
    /// Tracks in-flight sub-agents by their SDK <c>ToolCallId</c>. A Copilot sub-agent runs
    /// inside the main session, so its events arrive on the shared bus; we tag them with the
    /// <see cref="AgentSubAgentDelta"/> correlation so the view can fold them into a collapsible
    /// panel rather than mixing them into the main transcript.
    /// </summary>
    private sealed class MapState
    {
        /// <summary>
        /// Ids are never removed. The set lives only for one run, since MapState is created per
        /// run.
        /// </summary>
        public HashSet<string> SubAgentCallIds { get; } = new();
        /// <summary>
        /// These are recorded at tool start, so a completion, which carries only the call id, can
        /// show the tool's name.
        /// </summary>
        public Dictionary<string, string> ToolNames { get; } = new();

        /// <summary>
        /// MCP tool call ids, so a successful call can expand to show its result rather than
        /// collapsing to a bare checkmark.
        /// </summary>
        public HashSet<string> McpToolCallIds { get; } = new();
        public string? ActiveSubAgentCallId { get; set; }

        /// <summary>
        /// The MCP server names already reported to the user, so a server that affects every
        /// turn produces one warning rather than one per turn.
        /// </summary>
        public HashSet<string> WarnedMcpServers { get; } = new();

        /// <summary>
        /// A tool the model invoked, held back until the next event so that a sub-agent start
        /// for the same call can adopt it instead of it being emitted as a tool row.
        /// </summary>
        public string? PendingToolCallId { get; set; }
        public string? PendingToolName { get; set; }
        public string? PendingToolArguments { get; set; }
    }

    private CopilotClientHost _host;
    private IInstanceSettingsAccessor _settings;
    private IDictionary<string, McpServerConfig>? _mcpServers;
    private Func<McpToolConfirmation, CancellationToken, Task<bool>>? _confirmMcpTool;

    public CopilotAgentRunner(CopilotClientHost host, IInstanceSettingsAccessor settings,
        IDictionary<string, McpServerConfig>? mcpServers = null,
        Func<McpToolConfirmation, CancellationToken, Task<bool>>? confirmMcpTool = null)
    {
        _host = host;
        _settings = settings;
        _mcpServers = mcpServers;
        _confirmMcpTool = confirmMcpTool;
    }

    public async IAsyncEnumerable<AgentEvent> RunAsync(AgentRunRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var client = await _host.GetClientAsync(cancellationToken);
        // Map runs inside SDK callbacks and cannot await, so it writes with TryWrite. An unbounded
        // channel accepts every write until it is completed.
        var channel = Channel.CreateUnbounded<AgentEvent>(new UnboundedChannelOptions { SingleReader = true });
        var state = new MapState();

        var session = await OpenSessionAsync(client, request.Agent, request.SessionId, cancellationToken);

        // The id is yielded before the prompt is sent, so the caller can persist it even if the
        // turn later fails.
        yield return new AgentSessionStarted(session.SessionId);

        // The handler is attached before the prompt is sent, so events raised right after
        // SendAsync are not missed.
        IDisposable subscription = session.On((SessionEvent evt) => Map(evt, channel.Writer, state));
        try
        {
            await session.SendAsync(new MessageOptions { Prompt = request.Prompt }, cancellationToken);

            // The loop ends only when Map completes the writer on a session error or idle event,
            // or when the token is cancelled.
            await foreach (var agentEvent in channel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return agentEvent;
            }
        }
        finally
        {
            // The subscription is dropped before the session is disposed, so no callback can write
            // into the channel afterwards. This block also runs when the caller stops enumerating
            // early.
            subscription.Dispose();
            await session.DisposeAsync();
        }
    }

    private async Task<CopilotSession> OpenSessionAsync(CopilotClient client, AgentDefinition agent,
        string? sessionId, CancellationToken cancellationToken)
    {
        if (sessionId is not null)
        {
            try
            {
                // The resume config is built inside the try, so a configuration error here also
                // falls through. The create path below rebuilds the config and throws it again.
                return await client.ResumeSessionAsync(sessionId, await BuildResumeConfigAsync(agent, cancellationToken), cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Resume failed (e.g. session no longer available on disk) — fall through to a
                // fresh session so the user's message is still delivered.
            }
        }

        return await client.CreateSessionAsync(await BuildSessionConfigAsync(agent, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Emits the held-back tool call, if any, with the arguments gathered for it.
    /// </summary>
    private static void FlushPendingTool(MapState state, ChannelWriter<AgentEvent> writer)
    {
        if (state.PendingToolCallId is null)
        {
            return;
        }

        // "tool" is the fallback when the SDK gave no tool name.
        writer.TryWrite(new AgentToolStarted(state.PendingToolName ?? "tool", state.PendingToolArguments));
        state.PendingToolCallId = null;
        state.PendingToolName = null;
        state.PendingToolArguments = null;
    }

    private static void Map(SessionEvent sessionEvent, ChannelWriter<AgentEvent> writer, MapState state)
    {
        switch (sessionEvent)
        {
            case SubagentStartedEvent started:
            {
                // When the SDK gives no call id, a fresh one is made. Completion then finds it
                // through ActiveSubAgentCallId.
                var callId = started.Data.ToolCallId ?? Guid.NewGuid().ToString();
                // The call that launched the sub-agent is still pending as a tool; the sub-agent
                // panel adopts it rather than emitting a separate tool row.
                if (state.PendingToolCallId is not null && state.PendingToolCallId == started.Data.ToolCallId)
                {
                    state.PendingToolCallId = null;
                    state.PendingToolName = null;
                    state.PendingToolArguments = null;
                }
                else
                {
                    FlushPendingTool(state, writer);
                }
                state.SubAgentCallIds.Add(callId);
                // Only one sub-agent is tracked as active. A second start replaces the first as
                // the owner of streamed text.
                state.ActiveSubAgentCallId = callId;
                writer.TryWrite(new AgentSubAgentStarted(callId,
                    started.Data.AgentDisplayName ?? started.Data.AgentName ?? "Specialist"));
                break;
            }
            case SubagentCompletedEvent completed:
            {
                FlushPendingTool(state, writer);
                // If both ids are null, the empty string is used as the correlation id.
                var callId = completed.Data.ToolCallId ?? state.ActiveSubAgentCallId ?? string.Empty;
                var summary = BuildSubAgentSummary(completed.Data);
                if (summary.Length > 0)
                {
                    writer.TryWrite(new AgentSubAgentDelta(callId, summary));
                }
                writer.TryWrite(new AgentSubAgentCompleted(callId));
                // The active owner is cleared only when this call owns it, so finishing another
                // sub-agent does not detach the active one.
                if (state.ActiveSubAgentCallId == callId)
                {
                    state.ActiveSubAgentCallId = null;
                }
                break;
            }
            case SubagentFailedEvent failed:
            {
                FlushPendingTool(state, writer);
                var callId = failed.Data.ToolCallId ?? state.ActiveSubAgentCallId ?? string.Empty;
                // A failure closes the panel the same way a success does, after appending the
                // error text.
                writer.TryWrite(new AgentSubAgentDelta(callId, "\n[failed] " + failed.Data.Error));
                writer.TryWrite(new AgentSubAgentCompleted(callId));
                if (state.ActiveSubAgentCallId == callId)
                {
                    state.ActiveSubAgentCallId = null;
                }
                break;
            }
            // Empty deltas are ignored. While a sub-agent is active, all streamed text goes to its
            // panel.
            case AssistantMessageDeltaEvent delta when !string.IsNullOrEmpty(delta.Data.DeltaContent):
                FlushPendingTool(state, writer);
                writer.TryWrite(state.ActiveSubAgentCallId is { } messageOwner
                    ? new AgentSubAgentDelta(messageOwner, delta.Data.DeltaContent)
                    : new AgentTextDelta(delta.Data.DeltaContent));
                break;

            case AssistantReasoningDeltaEvent reasoning when !string.IsNullOrEmpty(reasoning.Data.DeltaContent):
                FlushPendingTool(state, writer);
                writer.TryWrite(state.ActiveSubAgentCallId is { } reasoningOwner
                    ? new AgentSubAgentDelta(reasoningOwner, reasoning.Data.DeltaContent)
                    : new AgentReasoningDelta(reasoning.Data.DeltaContent));
                break;

            case ToolExecutionStartEvent toolStart:
            {
                // The plain tool name is preferred, then the MCP tool name, then "tool".
                var name = toolStart.Data.ToolName ?? toolStart.Data.McpToolName ?? "tool";
                var toolCallId = toolStart.Data.ToolCallId;
                if (toolCallId is not null)
                {
                    state.ToolNames[toolCallId] = name;
                    if (toolStart.Data.McpToolName is not null || toolStart.Data.McpServerName is not null)
                    {
                        state.McpToolCallIds.Add(toolCallId);
                    }
                    // A "task" (sub-agent) call arrives on the same bus with its own
                    // execution start/complete, which would otherwise appear as a bare tool row;
                    // the sub-agent panel is the card for it.
                    if (state.SubAgentCallIds.Contains(toolCallId))
                    {
                        break;
                    }
                }

                // Inside a sub-agent, tool starts become arrow lines in its panel rather than tool
                // rows.
                if (state.ActiveSubAgentCallId is { } callId)
                {
                    writer.TryWrite(new AgentSubAgentDelta(callId, $"\n→ {name}\n"));
                }
                else
                {
                    // Only one tool is held at a time, so the previous one is emitted before this
                    // one replaces it.
                    FlushPendingTool(state, writer);
                    state.PendingToolCallId = toolCallId;
                    state.PendingToolName = name;
                    state.PendingToolArguments = toolStart.Data.Arguments?.ToString();
                }
                break;
            }

            case ToolExecutionCompleteEvent toolDone:
            {
                var callId = toolDone.Data.ToolCallId;
                // Completions are skipped for sub-agent calls and for anything while a sub-agent
                // is active. This matches the starts that never became tool rows.
                if ((callId is not null && state.SubAgentCallIds.Contains(callId))
                    || state.ActiveSubAgentCallId is not null)
                {
                    break;
                }

                // The held-back start is emitted first, so a tool's start always precedes its
                // completion.
                FlushPendingTool(state, writer);
                var name = callId is not null && state.ToolNames.TryGetValue(callId, out var resolved)
                    ? resolved
                    : "tool";
                var mcpTool = callId is not null && state.McpToolCallIds.Contains(callId);
                var detail = ToolDetail(toolDone.Data, mcpTool);

                writer.TryWrite(new AgentToolCompleted(name, toolDone.Data.Success, detail));
                break;
            }

            // While a sub-agent is active, its final message is not emitted, because its text
            // already went to the panel as deltas.
            case AssistantMessageEvent message when !string.IsNullOrEmpty(message.Data.Content) && state.ActiveSubAgentCallId is null:
                FlushPendingTool(state, writer);
                writer.TryWrite(new AgentMessageCompleted(message.Data.Content));
                break;

            // Usage is reported only when a positive token limit is known.
            case SessionUsageInfoEvent usage when usage.Data.TokenLimit > 0:
                writer.TryWrite(new AgentContextUsage(usage.Data.CurrentTokens, usage.Data.TokenLimit));
                break;

            case SessionMcpServerStatusChangedEvent serverStatus
                when serverStatus.Data.Status == McpServerStatus.Failed:
                ReportMcpServerProblem(state, writer, serverStatus.Data.ServerName,
                    serverStatus.Data.Error, serverStatus.Data.Status);
                break;

            case SessionMcpServersLoadedEvent serversLoaded:
                // A server's failure may arrive in this snapshot rather than the changed event
                // above, so both are checked.
                foreach (var server in serversLoaded.Data.Servers)
                {
                    // Any status other than Connected is reported, not only Failed.
                    if (server.Status != McpServerStatus.Connected)
                    {
                        ReportMcpServerProblem(state, writer, server.Name, server.Error, server.Status);
                    }
                }
                break;

            case SessionErrorEvent error:
                FlushPendingTool(state, writer);
                writer.TryWrite(new AgentFailed(error.Data.Message ?? "The agent run failed."));
                // Once the writer is completed, TryWrite on later events returns false and they
                // are dropped.
                writer.TryComplete();
                break;

            case SessionIdleEvent:
                FlushPendingTool(state, writer);
                writer.TryWrite(new AgentTurnCompleted());
                writer.TryComplete();
                break;
        }
    }

    /// <summary>
    /// Reports a configured MCP server the runtime could not start, once per server. The
    /// runtime skips such a server and carries on, so the run proceeds without the tools it
    /// provides — without this the only symptom is a silent capability gap.
    /// </summary>
    private static void ReportMcpServerProblem(MapState state, ChannelWriter<AgentEvent> writer,
        string serverName, string? error, McpServerStatus status)
    {
        // HashSet.Add returns false for a server already warned about, so each server is reported
        // once per run.
        if (!state.WarnedMcpServers.Add(serverName))
        {
            return;
        }

        // Any held-back tool row is emitted before the warning, so the transcript keeps event
        // order.
        FlushPendingTool(state, writer);
        var detail = string.IsNullOrWhiteSpace(error)
            ? $"MCP server '{serverName}' was skipped by the runtime ({status}); the agent continues without its tools."
            : $"MCP server '{serverName}' could not be started: {error}. The agent continues without its tools.";
        writer.TryWrite(new AgentWarning(detail));
    }

    /// <summary>
    /// Describes an MCP tool's outcome for the transcript: the failure text, or the beginning
    /// of what the server returned. Only MCP calls are described, and a success that returned
    /// nothing stays detail-free so its card still collapses to a checkmark.
    /// </summary>
    internal static string? ToolDetail(ToolExecutionCompleteData data, bool mcpTool)
    {
        if (!mcpTool)
        {
            return null;
        }

        // On success, DetailedContent is preferred over Content. On failure, the error message is
        // shown.
        var raw = data.Success ? (data.Result?.DetailedContent ?? data.Result?.Content) : data.Error?.Message;
        return string.IsNullOrEmpty(raw) ? null : Preview(raw);
    }

    /// <summary>
    /// Answers the SDK's permission request: an MCP tool call needs the user's approval when a
    /// confirmation callback is wired; anything else — built-in tools, or an MCP call when no
    /// callback is wired — is approved outright.
    /// </summary>
    internal async Task<PermissionDecision> DecidePermissionAsync(PermissionRequest request, CancellationToken cancellationToken)
    {
        // Built-in tools are approved once per request, without asking.
        if (_confirmMcpTool is null || request is not PermissionRequestMcp mcpRequest)
        {
            return PermissionDecision.ApproveOnce();
        }

        var args = mcpRequest.Args?.ToString();
        var confirmation = new McpToolConfirmation(
            mcpRequest.ServerName ?? string.Empty,
            mcpRequest.ToolName ?? string.Empty,
            string.IsNullOrWhiteSpace(args) ? null : Preview(args));
        // The callback gets the run's token, so cancelling the run also cancels a pending
        // approval.
        var approved = await _confirmMcpTool(confirmation, cancellationToken);
        return approved ? PermissionDecision.ApproveOnce() : PermissionDecision.Reject("The user did not approve this MCP tool call.");
    }

    private const int MaxPreview = 400;

    private static string Preview(string text)
    {
        // Control characters such as newlines and tabs become spaces, so the preview fits on one
        // line. Length is unchanged.
        var single = new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        // A 1000-char text becomes its first 200 chars, "…", its last 200 chars and " (1000
        // chars)". Text of up to 400 chars is kept whole.
        return single.Length <= MaxPreview
            ? single
            : $"{single[..200]}…{single[^200..]} ({text.Length} chars)";
    }

private static string BuildSubAgentSummary(SubagentCompletedData data)
    {
        var parts = new List<string>();
        // Cancelled is nullable, so null counts as not cancelled.
        if (data.Cancelled == true) parts.Add("cancelled");
        // For example, 12.34 s gives "12.3s" and 5.0 s gives "5s". The invariant culture keeps "."
        // as the decimal point.
        if (data.Duration is { } duration) parts.Add(duration.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture) + "s");
        if (data.TotalToolCalls is { } toolCalls) parts.Add(toolCalls.ToString(CultureInfo.InvariantCulture) + " tool calls");
        if (data.TotalTokens is { } tokens) parts.Add(tokens.ToString(CultureInfo.InvariantCulture) + " tokens");
        // An example result is "\n— cancelled · 12.3s · 4 tool calls · 1500 tokens". The result is
        // empty when no field is known, and the caller then skips the delta.
        return parts.Count == 0 ? string.Empty : "\n— " + string.Join(" · ", parts);
    }

    private async Task<SessionConfig> BuildSessionConfigAsync(AgentDefinition agent, CancellationToken cancellationToken)
    {
        var config = new SessionConfig();
        await ConfigureAsync(config, agent, cancellationToken);
        return config;
    }

    private async Task<ResumeSessionConfig> BuildResumeConfigAsync(AgentDefinition agent, CancellationToken cancellationToken)
    {
        var config = new ResumeSessionConfig();
        await ConfigureAsync(config, agent, cancellationToken);
        return config;
    }

    /// <summary>
    /// Applies session configuration shared by both fresh and resumed sessions.
    /// </summary>
    private async Task ConfigureAsync(SessionConfigBase config, AgentDefinition agent, CancellationToken cancellationToken)
    {
        var ai = await _settings.GetAiAsync(cancellationToken);

        // The agent definition's own provider settings fall back to the instance defaults, so an
        // instance with its base URL and API key filled in Settings can run agents without anyone
        // configuring each one — while an agent that does carry its own still wins.
        if (string.IsNullOrWhiteSpace(agent.ProviderBaseUrl ?? ai.BaseUrl))
        {
            throw new InvalidOperationException(
                "No AI provider is configured. Set the provider Base URL, API key and model in Instance settings, or in the environment (AI__BASEURL, AI__APIKEY, AI__MODEL), then retry.");
        }

        // This uses the same model fallback as BuildProvider's ModelId.
        config.Model = agent.Model ?? ai.Model;
        config.Provider = BuildProvider(agent, ai);
        config.Streaming = true;
        config.Tools = BuildTools(agent);
        // The handler uses the run's token captured here, not the token the SDK passes in.
        config.OnPermissionRequest = (request, _) => DecidePermissionAsync(request, cancellationToken);
        config.CoauthorEnabled = false;

        // An allow-list takes precedence. ExcludedBuiltInTools is ignored when
        // RestrictToAllowedTools is set.
        if (agent.RestrictToAllowedTools)
        {
            // The agent's own tool names are listed alongside the allowed built-ins.
            config.AvailableTools = BuildAvailableTools(agent);
        }
        else if (agent.ExcludedBuiltInTools.Count > 0)
        {
            config.ExcludedTools = new List<string>(agent.ExcludedBuiltInTools);
        }

        if (!string.IsNullOrWhiteSpace(agent.WorkingDirectory))
        {
            config.WorkingDirectory = agent.WorkingDirectory;
        }

        if (agent.SubAgents.Count > 0)
        {
            config.CustomAgents = agent.SubAgents.Select(ToCustomAgent).ToList();
        }

        var systemMessage = BuildSystemMessage(agent);
        if (systemMessage is not null)
        {
            config.SystemMessage = systemMessage;
        }

        if (_mcpServers is { Count: > 0 })
        {
            // A new dictionary is built, so the session config does not hold the runner's own
            // instance.
            config.McpServers = _mcpServers.ToDictionary(pair => pair.Key, pair => pair.Value);
        }
    }

    private static CustomAgentConfig ToCustomAgent(SubAgentDefinition sub) => new()
    {
        Name = sub.Name,
        DisplayName = sub.DisplayName,
        Description = sub.Description,
        Prompt = sub.Prompt,
        Tools = sub.ToolNames.ToList(),
        Infer = true,
        Model = sub.Model,
    };

    /// <summary>
    /// Base URL, API key and model fall back to the instance value per field. Provider type and
    /// wire API come only from the instance.
    /// </summary>
    private static ProviderConfig BuildProvider(AgentDefinition agent, CopilotAgentOptions ai) => new()
    {
        Type = ai.ProviderType,
        WireApi = ai.WireApi,
        BaseUrl = agent.ProviderBaseUrl ?? ai.BaseUrl,
        ApiKey = agent.ProviderApiKey ?? ai.ApiKey,
        ModelId = agent.Model ?? ai.Model,
    };

    private static List<Microsoft.Extensions.AI.AIFunctionDeclaration> BuildTools(AgentDefinition agent) =>
        agent.Tools.ToList<Microsoft.Extensions.AI.AIFunctionDeclaration>();

    private static List<string> BuildAvailableTools(AgentDefinition agent)
    {
        var available = new List<string>();
        available.AddRange(agent.Tools.Select(tool => tool.Name));
        available.AddRange(agent.AllowedBuiltInTools);
        return available;
    }

    private static SystemMessageConfig? BuildSystemMessage(AgentDefinition agent)
    {
        // A blank prompt yields null, which leaves the default system message untouched.
        if (string.IsNullOrWhiteSpace(agent.SystemPrompt))
        {
            return null;
        }

        // Append keeps the SDK's default system message and adds the agent prompt after it.
        return new SystemMessageConfig
        {
            Mode = SystemMessageMode.Append,
            Content = agent.SystemPrompt,
        };
    }
}
