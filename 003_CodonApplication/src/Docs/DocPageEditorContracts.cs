using Codon.Contracts.Docs;
using Codon.Domain.Docs;

namespace Codon.Application.Docs;

/// <summary>
/// Converts a doc page's authorship between its domain form
/// (<see cref="DocPageEditor"/>) and its REST contract form
/// (<see cref="DocPageEditorView"/>).
/// </summary>
internal static class DocPageEditorContracts
{
    /// <summary>The wire form of a domain editor kind.</summary>
    public static string Kind(DocPageEditorKind kind) => kind switch
    {
        DocPageEditorKind.Human => "human",
        DocPageEditorKind.AgentJob => "agent-job",
        DocPageEditorKind.Assistant => "assistant",
        DocPageEditorKind.DocsPass => "docs-pass",
        _ => "human",
    };

    /// <summary>A domain editor as its REST contract view.</summary>
    public static DocPageEditorView ToView(DocPageEditor editor)
    {
        // Kind maps an unrecognised enum value to "human". Reading an editor therefore never
        // fails, even though writing rejects unknown strings.
        return new DocPageEditorView(Kind(editor.Kind), editor.Id);
    }

    /// <summary>
    /// A REST contract editor as its domain form, for storage. An unrecognised
    /// kind string is rejected rather than silently coerced, so a typo is caught
    /// at the boundary rather than recorded.
    /// </summary>
    public static DocPageEditor ToDomain(DocPageEditorView view)
    {
        // The match is exact and case-sensitive, so "Human" or "agent_job" throws. These strings
        // mirror what Kind emits, so a view read from the API can be sent back unchanged.
        return view.Kind switch
        {
            "human" => DocPageEditor.Human(view.Id),
            "agent-job" => DocPageEditor.AgentJob(view.Id),
            "assistant" => DocPageEditor.Assistant(view.Id),
            "docs-pass" => DocPageEditor.DocsPass(view.Id),
            _ => throw new Domain.Common.DomainException(
                "'kind' must be one of 'human', 'agent-job', 'assistant' or 'docs-pass'."),
        };
    }
}
