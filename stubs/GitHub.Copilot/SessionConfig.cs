// Stand-in for the GitHub Copilot SDK (not served by NuGet here): the session configuration,
// MCP server configuration and permission types. The session reads Tools, McpServers,
// OnPermissionRequest and CustomAgents; the rest is held for the caller and not used.
using Microsoft.Extensions.AI;

namespace GitHub.Copilot;

public abstract class SessionConfigBase
{
    public string? Model { get; set; }
    public ProviderConfig? Provider { get; set; }
    public bool Streaming { get; set; }
    public ICollection<AIFunctionDeclaration>? Tools { get; set; }
    public Func<PermissionRequest, CancellationToken, Task<PermissionDecision>>? OnPermissionRequest { get; set; }
    public bool CoauthorEnabled { get; set; }
    public ICollection<string>? AvailableTools { get; set; }
    public ICollection<string>? ExcludedTools { get; set; }
    public string? WorkingDirectory { get; set; }
    public ICollection<CustomAgentConfig>? CustomAgents { get; set; }
    public SystemMessageConfig? SystemMessage { get; set; }
    public IDictionary<string, McpServerConfig>? McpServers { get; set; }
}

public sealed class SessionConfig : SessionConfigBase;

public sealed class ResumeSessionConfig : SessionConfigBase;

public sealed class ProviderConfig
{
    public string Type { get; set; } = string.Empty;
    public string? WireApi { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
}

public sealed class CustomAgentConfig
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public ICollection<string>? Tools { get; set; }
    public bool Infer { get; set; }
    public string? Model { get; set; }
}

public enum SystemMessageMode { Append }

public sealed class SystemMessageConfig
{
    public SystemMessageMode Mode { get; set; }
    public string Content { get; set; } = string.Empty;
}

public abstract class McpServerConfig;

/// <summary>A local MCP server spoken to over its standard input and output.</summary>
public sealed class McpStdioServerConfig : McpServerConfig
{
    public string Command { get; set; } = string.Empty;
    public List<string> Args { get; set; } = [];
    public IDictionary<string, string> Env { get; set; } = new Dictionary<string, string>();
    /// <summary>The server's tools on offer; the stand-in offers every tool ("*") whatever this holds.</summary>
    public List<string> Tools { get; set; } = [];
}

public abstract class PermissionRequest;

public sealed class PermissionRequestMcp : PermissionRequest
{
    public string? ServerName { get; init; }
    public string? ToolName { get; init; }
    public object? Args { get; init; }
}

public sealed class PermissionDecision
{
    private PermissionDecision(bool approved, string? reason)
    {
        Approved = approved;
        Reason = reason;
    }

    internal bool Approved { get; }
    internal string? Reason { get; }

    public static PermissionDecision ApproveOnce() => new(true, null);

    public static PermissionDecision Reject(string reason) => new(false, reason);
}
