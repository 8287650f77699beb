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
/// Deletes a documentation page.
///
/// Marks the page deleted through <see cref="DocPage.MarkDeleted"/> before
/// removing it from <see cref="IDocPageRepository"/>.
///
/// No version check: a delete removes the entire page, unlike update and
/// rollback, which each carry one.
///
/// A page the caller's project does not hold is "not found", the same as an id
/// that never existed.
///
/// Publishes <see cref="DocsChangedEvent"/> on the project's realtime stream
/// once the delete is committed, so other sessions showing the wiki can refresh.
/// Fire-and-forget: see <see cref="IRealtimeNotifier"/>.
/// </summary>
public sealed record DeleteDocPageCommand(
    ProjectId ProjectId,
    DocPageId DocPageId,
    DocPageEditorView? Editor)
    : ICommand<Unit>;

/// <summary>
/// Takes no expected version. A delete here always applies to whatever state the page is in.
/// </summary>
public sealed class DeleteDocPageCommandHandler : ICommandHandler<DeleteDocPageCommand, Unit>
{
    private readonly IDocPageRepository _pages;
    private readonly IProjectAccessPolicy _access;
    private readonly IRealtimeNotifier _notifier;
    private readonly ICurrentUser _user;
    private readonly IUnitOfWork _unitOfWork;

    public DeleteDocPageCommandHandler(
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

    public async Task<Unit> HandleAsync(DeleteDocPageCommand command, CancellationToken cancellationToken)
    {
        // LoadAsync already rejects a page from another project, so page.ProjectId equals
        // command.ProjectId by the time access is checked.
        var page = await DocPageCommands.LoadAsync(_pages, command.DocPageId, command.ProjectId, cancellationToken);
        await _access.EnsureCanAccessAsync(page.ProjectId, cancellationToken);

        var editor = DocPageCommands.ResolveEditor(command.Editor, _user);

        // Capture the title before the page is deleted, so the broadcast below
        // can still name what was deleted.
        var title = page.Title;

        // The mark and the removal both happen before the single SaveChangesAsync, so they commit
        // together or not at all.
        page.MarkDeleted();
        _pages.Remove(page);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The in-memory page still supplies its project and id after the commit. Only the title is
        // passed explicitly, from the value captured above.
        await DocPageCommands.PublishAsync(_notifier, page, editor.Kind, "deleted", cancellationToken, title);
        return Unit.Value;
    }
}
