using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Contracts.Docs;
using Codon.Domain.Common;
using Codon.Domain.Docs;

namespace Codon.Application.Docs;

/// <summary>
/// Shared operations for the doc-page handlers: resolving who made
/// a write, loading a page while confirming it belongs to the caller's project,
/// and notifying the project that the wiki changed.
/// </summary>
internal static class DocPageCommands
{
    /// <summary>
    /// Resolves who made a write. An acting caller names the editor explicitly; an
    /// HTTP caller that names none is treated as the project's human user.
    /// </summary>
    internal static DocPageEditor ResolveEditor(DocPageEditorView? requested, ICurrentUser user)
    {
        return requested is null ? DocPageEditor.Human(user.ExternalId) : DocPageEditorContracts.ToDomain(requested);
    }

    /// <summary>
    /// Loads a doc page, treating one the caller's project does not hold as if it
    /// did not exist.
    /// </summary>
    internal static async Task<DocPage> LoadAsync(IDocPageRepository pages, DocPageId id, ProjectId project, CancellationToken cancellationToken)
    {
        var page = await pages.GetAsync(id, cancellationToken);

        // A missing page and another project's page throw the same message, so the response never
        // reveals that an id exists elsewhere.
        if (page is null)
        {
            throw new NotFoundException($"Doc page '{id.Value}' was not found.");
        }

        // This is the only project check on a loaded page. Handlers depend on it before they check
        // access on page.ProjectId.
        if (page.ProjectId != project)
        {
            throw new NotFoundException($"Doc page '{id.Value}' was not found.");
        }

        return page;
    }

    /// <summary>
    /// Tells the page's project its wiki changed. Fire-and-forget: nothing awaits
    /// delivery, and a page change still succeeds with nobody watching. Carries the
    /// page's title and editor so a session can decide what to show without a
    /// round-trip.
    ///
    /// <paramref name="title"/> defaults to <see cref="DocPage.Title"/>; deleting
    /// passes the title captured before the page was deleted.
    /// </summary>
    internal static Task PublishAsync(
        IRealtimeNotifier notifier,
        DocPage page,
        DocPageEditorKind editorKind,
        string action,
        CancellationToken cancellationToken,
        string? title = null)
    {
        // The action string ("created", "updated", "deleted", "rollback") is sent as given. The
        // page id goes over the wire as its Guid string form.
        return notifier.PublishDocsChangedAsync(
            page.ProjectId,
            new DocsChangedEvent(
                page.ProjectId.Value,
                page.Id.Value.ToString(),
                title ?? page.Title,
                DocPageEditorContracts.Kind(editorKind),
                action),
            cancellationToken);
    }
}
