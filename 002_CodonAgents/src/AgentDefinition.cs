/*
 * Immutable records describing an agent (model, prompt, tools, provider settings, sub-agents) and
 * a run request pairing one definition with a session id and prompt.
 */
using Microsoft.Extensions.AI;

namespace Codon.Agents;

public sealed record AgentDefinition
{
    public required string Name { get; init; }
    public string? Model { get; init; }
    public string? SystemPrompt { get; init; }
    /// <summary>
    /// The list properties default to empty lists, so leaving them unset never yields null.
    /// </summary>
    public IReadOnlyList<AIFunction> Tools { get; init; } = [];
    public IReadOnlyList<string> AllowedBuiltInTools { get; init; } = [];
    public bool RestrictToAllowedTools { get; init; } = true;
    public IReadOnlyList<string> ExcludedBuiltInTools { get; init; } = [];
    public string? WorkingDirectory { get; init; }
    public string? ProviderBaseUrl { get; init; }
    public string? ProviderApiKey { get; init; }
    public IReadOnlyList<SubAgentDefinition> SubAgents { get; init; } = [];
}

/// <summary>
/// Record equality compares ToolNames by reference, not by its contents.
/// </summary>
public sealed record SubAgentDefinition(
    string Name,
    string DisplayName,
    string Description,
    string Prompt,
    string? Model,
    IReadOnlyList<string> ToolNames);

public sealed record AgentRunRequest(
    AgentDefinition Agent,
    string SessionId,
    string Prompt);
