// Stand-in for the GitHub Copilot SDK (not served by NuGet here): custom tool definition.
// DefineTool hands the method on to AIFunctionFactory.Create. The stand-in has no built-in tools,
// so OverridesBuiltInTool has nothing to replace and is only held on the options.
using Microsoft.Extensions.AI;

namespace GitHub.Copilot;

public static class CopilotTool
{
    public static AIFunction DefineTool(Delegate method, CopilotToolOptions options, AIFunctionFactoryOptions factoryOptions) =>
        AIFunctionFactory.Create(method, factoryOptions);
}

public sealed class CopilotToolOptions
{
    public bool OverridesBuiltInTool { get; set; }
}

/// <summary>A tool result with text for the model and, optionally, binary parts such as images.</summary>
public sealed class ToolResultObject
{
    public string TextResultForLlm { get; set; } = string.Empty;
    public List<ToolBinaryResult> BinaryResultsForLlm { get; set; } = [];
}

public enum ToolBinaryResultType { Image }

public sealed class ToolBinaryResult
{
    public ToolBinaryResultType Type { get; set; }
    public string MimeType { get; set; } = string.Empty;
    /// <summary>The content, base64-encoded.</summary>
    public string Data { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
