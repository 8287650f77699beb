namespace Codon.Application.Agents;

/// <summary>
/// Configuration for the embedded coding agent, bound from the <c>Ai</c> section of
/// <c>appsettings.json</c> (overridable through environment variables such as <c>AI__MODEL</c>).
/// </summary>
public sealed class CopilotAgentOptions
{
    /// <summary>
    /// Renaming this breaks binding from both the "Ai" section and the AI__ environment variables;
    /// configuration keys match case-insensitively and "__" maps to ":". Only an empty BaseUrl
    /// makes IsConfigured false. An empty ApiKey with the default Model still counts as configured.
    /// The defaults allow 4 concurrent runs and 2 images per run.
    /// </summary>
    public const string SectionName = "Ai";

    /// <summary>The error a run shows when no provider is configured; clients watch for it.</summary>
    public const string NotConfiguredMessage =
        "No AI provider is configured. Set the provider Base URL, API key and model " +
        "in Instance settings, or in the environment (AI__BASEURL, AI__APIKEY, AI__MODEL), then retry.";

    /// <summary>
    /// Whether a provider endpoint is configured. The Base URL alone decides it: a keyless local
    /// model (Ollama and friends) is a complete configuration, so nothing should refuse one for
    /// lacking a key.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(this.BaseUrl);

    /// <summary>
    /// Bring-your-own-model provider: <c>openai</c> (default; the OpenAI API shape, which local
    /// servers like Ollama and most hosted APIs also speak) or <c>anthropic</c>.
    /// </summary>
    public string ProviderType { get; set; } = "openai";

    /// <summary>
    /// The provider's API root. An empty Base URL means no provider is configured.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>The provider's API key (may be empty for a keyless local server).</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>The model id sent to the provider.</summary>
    public string Model { get; set; } = "gpt-5";

    /// <summary>How many concurrent runs the executor processes at a time.</summary>
    public int MaxConcurrentRuns { get; set; } = 4;

    /// <summary>
    /// <c>wire_api</c> override handed to the CLI for a BYOK model: <c>"completions"</c>
    /// (chat-completions, SDK default) or <c>"responses"</c> (Responses API). Leave unset to let
    /// the CLI choose/detect.
    /// </summary>
    public string? WireApi { get; set; }

    /// <summary>
    /// Default working directory for a turn. Empty means inherit the host process's CWD.
    /// </summary>
    public string? BaseDirectory { get; set; }

    /// <summary>
    /// Optional GitHub personal access token passed to Copilot CLI when set. Leave unset to use the
    /// SDK's normal sign-in providers.
    /// </summary>
    public string? GitHubToken { get; set; }

    /// <summary>
    /// Whether the CLI may use its persisted signed-in user when no explicit token is set.
    /// </summary>
    public bool UseLoggedInUser { get; set; }

    /// <summary>
    /// Let runs see pasted/attached screenshots: the images are handed to the CLI as file
    /// attachments.
    /// </summary>
    public bool VisionEnabled { get; set; } = true;

    /// <summary>Maximum images handed to a run.</summary>
    public int MaxImages { get; set; } = 2;
}
