/*
 * Lists the kinds of editor of a documentation page.
 */
namespace Codon.Domain.Docs;

public enum DocPageEditorKind
{
    Human,
    AgentJob,
    Assistant,
    DocsPass
}
