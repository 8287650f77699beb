using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Docs;
using Codon.Domain.Docs;

namespace Codon.Application.Docs;

/// <summary>
/// Maps a <see cref="DocPage"/> aggregate to its read form: the full document
/// (current state plus edit history) and its individual history entries.
/// </summary>
internal static class DocPageContracts
{
    /// <summary>
    /// A doc page's current state and full edit history as the REST contract view
    /// (<see cref="DocPageView"/>), for a consumer that shows the document rather
    /// than just listing it.
    /// </summary>
    public static DocPageView ToDocumentView(DocPage page)
    {
        // History is copied into a list in the order page.History yields it. The view is fixed
        // when built and is not a lazy query over the aggregate.
        return new DocPageView(
            page.Id.Value,
            page.Title,
            page.Slug,
            page.Body,
            page.CreatedAt,
            page.UpdatedAt,
            DocPageEditorContracts.ToView(page.EditedBy),
            page.Version,
            page.History.Select(ToHistoryEntryView).ToList());
    }

    /// <summary>A single doc page history entry as its read-model contract form.</summary>
    public static DocPageHistoryEntryView ToHistoryEntryView(DocPageHistoryEntry entry)
    {
        // Each entry carries its own title, slug and body snapshot, so any revision can be shown
        // or compared without the current page.
        return new DocPageHistoryEntryView(
            entry.Version,
            entry.ChangedAt,
            DocPageEditorContracts.ToView(entry.ChangedBy),
            entry.Title,
            entry.Slug,
            entry.Body);
    }
}
