/*
 * Runs the Copilot agent runner against a scripted session and checks the ordered events it
 * yields. PlayAsync writes each test's script to a temporary file, points the session's script
 * variable at it, and wires one stdio MCP server named "files" and an optional confirmation
 * callback into the runner. The tests then cover local tool calls that succeed and fail, a
 * sub-agent turn, MCP calls with approval, denial or no callback, and a missing provider URL. The
 * variable is process-wide, so these tests share the non-parallel collection.
 */
using System.Text.Json;
using Codon.Agents;
using Codon.Application.Agents;
using Codon.Application.Instance;
using Codon.Application.Providers;
using Codon.Application.Storage;
using GitHub.Copilot;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Codon.Tests.Agents;

/// <summary>Tests that set COPILOT_STANDIN_SCRIPT; they run apart so the variable is not shared.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CopilotStandInCollection
{
    /// <summary>
    /// The definition and the [Collection] attribute on the test class both use this string; the
    /// tests join the non-parallel collection only while the two match.
    /// </summary>
    public const string Name = "Copilot stand-in";
}

/// <summary>The runner driven through the Copilot SDK stand-in, which plays a scripted turn.</summary>
[Collection(CopilotStandInCollection.Name)]
public sealed class CopilotAgentRunnerTests
{
    // A stdio MCP server that answers initialize, then one tools/call with the text "pong".
    private const string PongServer =
        """read init; echo '{"jsonrpc":"2.0","id":1,"result":{}}'; read note; read call; echo '{"jsonrpc":"2.0","id":2,"result":{"content":[{"type":"text","text":"pong"}]}}'""";

    /// <summary>
    /// Collects every event from one run in the order the runner yields it. The default base URL is
    /// non-empty so the provider check passes; the last test passes an empty one to make the run
    /// fail.
    /// </summary>
    private static async Task<List<AgentEvent>> PlayAsync(object[] script, AgentDefinition agent, string sessionId = "session-1",
        Func<McpToolConfirmation, CancellationToken, Task<bool>>? confirm = null, string baseUrl = "http://127.0.0.1:9")
    {
        var path = Path.GetTempFileName();
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(script));
        // The variable is set before the client host is built, and the finally block clears it and
        // deletes the file even when RunAsync throws, so a failed test leaves no script for the
        // next one.
        Environment.SetEnvironmentVariable(CopilotSession.ScriptVariable, path);
        try
        {
            // One options instance feeds both the client host and the settings accessor, so the
            // base URL they see is always the same.
            var ai = Options.Create(new CopilotAgentOptions { BaseUrl = baseUrl });
            await using var host = new CopilotClientHost(ai, NullLogger<CopilotClientHost>.Instance);
            var settings = new EnvironmentInstanceSettingsAccessor(ai, Options.Create(new StorageOptions()), Options.Create(new RepositoryOptions()));
            // The key "files" must match the mcpServer field of the MCP script, or the scripted
            // call names an unknown server.
            var mcp = new Dictionary<string, McpServerConfig> { ["files"] = new McpStdioServerConfig { Command = "sh", Args = ["-c", PongServer] } };
            var runner = new CopilotAgentRunner(host, settings, mcp, confirm);
            var events = new List<AgentEvent>();
            await foreach (var agentEvent in runner.RunAsync(new AgentRunRequest(agent, sessionId, "go"), CancellationToken.None))
            {
                events.Add(agentEvent);
            }
            return events;
        }
        finally
        {
            Environment.SetEnvironmentVariable(CopilotSession.ScriptVariable, null);
            File.Delete(path);
        }
    }

    /// <summary>
    /// The "save" tool throws, yet the run goes on to the final message. The failure shows up only
    /// as a completed event with false and no detail; it is not an exception from RunAsync.
    /// </summary>
    [Fact]
    public async Task A_scripted_turn_runs_the_tools_and_surfaces_tool_events_and_text()
    {
        var noted = new List<string>();
        var agent = new AgentDefinition
        {
            Name = "coder",
            Tools =
            [
                AIFunctionFactory.Create((string text) => { noted.Add(text); return "noted"; }, "note"),
                AIFunctionFactory.Create(string () => throw new IOException("disk full"), "save"),
            ],
        };

        // Arguments reach the tool started event as serialized JSON. A step without arguments
        // gives null, not "{}".
        var events = await PlayAsync(
            [new { tool = "note", arguments = new { text = "hello" } }, new { tool = "save" }, new { message = "Done." }],
            agent);

        Assert.Equal(["hello"], noted);
        Assert.Equal<AgentEvent>(
        [
            new AgentSessionStarted("session-1"),
            new AgentToolStarted("note", """{"text":"hello"}"""),
            new AgentToolCompleted("note", true, null),
            new AgentToolStarted("save", null),
            new AgentToolCompleted("save", false, null),
            new AgentTextDelta("Done."),
            new AgentMessageCompleted("Done."),
            new AgentTurnCompleted(),
        ], events);
    }

    /// <summary>
    /// The sub-agent's call id is made at run time, so the test reads it from the started event. It
    /// then checks that the delta and the completion carry the same id.
    /// </summary>
    [Fact]
    public async Task A_sub_agent_definition_reaches_the_session_as_a_custom_agent()
    {
        var agent = new AgentDefinition
        {
            Name = "coder",
            SubAgents = [new SubAgentDefinition("reviewer", "Code reviewer", "Reviews the change.", "Review it.", null, ["read"])],
        };

        var events = await PlayAsync([new { agent = "reviewer", message = "Looks right." }], agent);

        // Index 0 holds the session started event, so the sub-agent events take indexes 1 to 3.
        var started = Assert.IsType<AgentSubAgentStarted>(events[1]);
        Assert.Equal("Code reviewer", started.DisplayName);
        Assert.Equal(new AgentSubAgentDelta(started.CallId, "Looks right."), events[2]);
        Assert.Equal(new AgentSubAgentCompleted(started.CallId), events[3]);
    }

    /// <summary>
    /// Row 2 traced: the callback is wired and returns false, so it is asked once and the tool
    /// completes with false and the refusal text instead of "pong".
    /// </summary>
    [Theory]
    [InlineData(true, true, "pong")]
    [InlineData(true, false, "The user did not approve this MCP tool call.")]
    // Without a confirmation callback an MCP call is approved outright.
    [InlineData(false, false, "pong")]
    public async Task An_MCP_tool_call_runs_only_when_confirmed(bool wired, bool approve, string detail)
    {
        var asked = new List<McpToolConfirmation>();
        Func<McpToolConfirmation, CancellationToken, Task<bool>>? confirm = wired
            ? (confirmation, _) => { asked.Add(confirmation); return Task.FromResult(approve); }
            : null;

        var events = await PlayAsync(
            [new { mcpServer = "files", tool = "search", arguments = new { query = "todo" } }],
            new AgentDefinition { Name = "coder" }, confirm: confirm);

        // The callback gets the server name, the tool name and the arguments serialized as JSON.
        // With no callback, nothing is recorded.
        McpToolConfirmation[] expected = wired ? [new McpToolConfirmation("files", "search", """{"query":"todo"}""")] : [];
        Assert.Equal(expected, asked);
        // Success is true exactly when the detail is the server's "pong" reply.
        Assert.Contains(new AgentToolCompleted("search", detail == "pong", detail), events);
    }

    [Fact]
    public async Task A_run_without_a_provider_base_url_fails_before_the_session_opens()
    {
        // StartsWith allows the message to carry more after the first sentence.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PlayAsync([new { message = "unused" }], new AgentDefinition { Name = "coder" }, baseUrl: ""));
        Assert.StartsWith("No AI provider is configured.", error.Message);
    }
}
