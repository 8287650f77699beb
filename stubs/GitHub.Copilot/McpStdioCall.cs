// Stand-in for the GitHub Copilot SDK (not served by NuGet here): one MCP tool call on a stdio
// server. The server is started for the call, spoken to in newline-delimited JSON-RPC
// (initialize, notifications/initialized, tools/call) and stopped afterwards; the text parts of
// the result are returned, and an error reply or an isError result is thrown.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GitHub.Copilot;

internal static class McpStdioCall
{
    public static async Task<string> CallAsync(McpStdioServerConfig server, string tool, JsonElement? arguments,
        CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(server.Command)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        server.Args.ForEach(start.ArgumentList.Add);
        foreach (var (name, value) in server.Env)
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException($"The MCP server command '{server.Command}' did not start.");
        try
        {
            await SendAsync(process, new JsonObject
            {
                ["id"] = 1,
                ["method"] = "initialize",
                ["params"] = new JsonObject
                {
                    ["protocolVersion"] = "2025-06-18",
                    ["capabilities"] = new JsonObject(),
                    ["clientInfo"] = new JsonObject { ["name"] = "copilot-standin", ["version"] = "0" },
                },
            });
            await ReplyAsync(process, 1, cancellationToken);
            await SendAsync(process, new JsonObject { ["method"] = "notifications/initialized" });
            await SendAsync(process, new JsonObject
            {
                ["id"] = 2,
                ["method"] = "tools/call",
                ["params"] = new JsonObject
                {
                    ["name"] = tool,
                    ["arguments"] = arguments is { } given ? JsonNode.Parse(given.GetRawText()) : new JsonObject(),
                },
            });
            var result = await ReplyAsync(process, 2, cancellationToken);
            // Only content parts of type text are kept, joined with newlines; the image, audio and
            // resource parts that an MCP tools/call result may also carry are dropped, so a tool
            // that answers with just an image returns an empty string.
            var text = string.Join("\n", result.GetProperty("content").EnumerateArray()
                .Where(part => part.GetProperty("type").GetString() == "text")
                .Select(part => part.GetProperty("text").GetString()));
            return result.TryGetProperty("isError", out var isError) && isError.GetBoolean()
                ? throw new InvalidOperationException(text)
                : text;
        }
        finally
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
    }

    private static async Task SendAsync(Process process, JsonObject message)
    {
        message["jsonrpc"] = "2.0";
        await process.StandardInput.WriteLineAsync(message.ToJsonString());
        await process.StandardInput.FlushAsync();
    }

    /// <summary>Reads lines until the reply with <paramref name="id"/>, skipping notifications.</summary>
    private static async Task<JsonElement> ReplyAsync(Process process, int id, CancellationToken cancellationToken)
    {
        while (await process.StandardOutput.ReadLineAsync(cancellationToken) is { } line)
        {
            using var reply = JsonDocument.Parse(line);
            var root = reply.RootElement;
            // A line without the awaited numeric id, such as a notification or a request from the
            // server, is skipped and gets no answer; a line that is not JSON makes Parse throw.
            if (!root.TryGetProperty("id", out var replyId) || replyId.ValueKind != JsonValueKind.Number || replyId.GetInt32() != id)
            {
                continue;
            }
            return root.TryGetProperty("error", out var error)
                ? throw new InvalidOperationException(error.GetProperty("message").GetString())
                : root.GetProperty("result").Clone();
        }
        throw new InvalidOperationException("The MCP server closed its output before replying.");
    }
}
