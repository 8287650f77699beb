namespace Codon.Agents;

/// <summary>
/// A consent request for a remote MCP-server tool call.
/// </summary>
/// <param name="Server">The MCP server the tool lives on.</param>
/// <param name="Tool">The tool's name on that server.</param>
/// <param name="ArgumentPreview">A compact preview of the call's arguments.</param>
public sealed record McpToolConfirmation(
    string Server,
    string Tool,
    string ArgumentPreview);
