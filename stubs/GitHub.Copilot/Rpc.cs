// Stand-in for the GitHub Copilot SDK (not served by NuGet here): the MCP server state the
// session's MCP events report.
namespace GitHub.Copilot.Rpc;

public enum McpServerStatus { Connected, Failed }

public sealed record McpServerInfo(string Name, McpServerStatus Status, string? Error);
