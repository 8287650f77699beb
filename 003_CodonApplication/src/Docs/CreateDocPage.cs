using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Contracts.Docs;
using Codon.Domain.Common;
using Codon.Domain.Docs;

namespace Codon.Application.Docs;

/// <summary>
/// Creates a documentation page under the caller's project.
///
/// <c>Slug</c> is a URL-safe id, unique within the project, and the raw value
/// is accepted here and canonicalised by <see cref="DocPage.NormalizeSlug"/>:
/// <c>guides/getting-started</c> is just text the wiki groups by for display,
/// not a real folder hierarchy.
///
/// Fails with a conflict if another page in the project already uses this
/// slug.
///
/// Publishes <see cref="DocsChangedEvent"/> on the project's realtime stream
/// once the new page is committed, so other sessions showing the wiki can refresh.
/// Fire-and-forget: see <see cref="IRealtimeNotifier"/>.
/// </summary>
public sealed record CreateDocPageCommand(
    ProjectId ProjectId,
    string Title,
    string Slug,
    string Body,
    DocPageEditorView? Editor)
    : ICommand<Guid>;

/// <summary>
/// Every write handler here follows the same order: check the project, touch the page, commit once,
/// then publish. Publishing after the commit means a failed save never announces a page.
/// </summary>
public sealed class CreateDocPageCommandHandler : ICommandHandler<CreateDocPageCommand, Guid>
{
    private readonly IDocPageRepository _pages;
    private readonly IProjectAccessPolicy _access;
    private readonly IRealtimeNotifier _notifier;
    private readonly ICurrentUser _user;
    private readonly IUnitOfWork _unitOfWork;

    public CreateDocPageCommandHandler(
        IDocPageRepository pages,
        IProjectAccessPolicy access,
        IRealtimeNotifier notifier,
        ICurrentUser user,
        IUnitOfWork unitOfWork)
    {
        _pages = pages;
        _access = access;
        _notifier = notifier;
        _user = user;
        _unitOfWork = unitOfWork;
    }

    public async Task<Guid> HandleAsync(CreateDocPageCommand command, CancellationToken cancellationToken)
    {
        // The project comes straight from the command here, because there is no existing page to
        // take it from.
        await _access.EnsureCanAccessAsync(command.ProjectId, cancellationToken);

        // Normalise before the lookup so that two raw slugs which canonicalise to the same text
        // collide. The checked slug and the stored slug are then always identical.
        var slug = DocPage.NormalizeSlug(command.Slug);

        if (await _pages.FindBySlugAsync(command.ProjectId, slug, cancellationToken) is not null)
        {
            // A duplicate slug surfaces as the same conflict type as a version mismatch, so
            // callers handle both the same way.
            throw new ConcurrencyConflictException($"A doc page with the slug '{slug}' already exists in this project.");
        }

        var editor = DocPageCommands.ResolveEditor(command.Editor, _user);
        var page = DocPage.Create(command.ProjectId, command.Title, slug, command.Body, editor);

        _pages.Add(page);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        await DocPageCommands.PublishAsync(_notifier, page, editor.Kind, "created", cancellationToken);
        // Returns the raw Guid inside the new page's id, not the typed id.
        return page.Id.Value;
    }
}
