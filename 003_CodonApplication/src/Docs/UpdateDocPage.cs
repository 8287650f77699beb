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
/// Saves a new revision of an existing documentation page.
///
/// The page's title and body change, and its edit history keeps a
/// snapshot of the new state.
///
/// <see cref="ExpectedVersion"/> must match the page's current version before
/// any change is applied; otherwise the save fails with a conflict.
///
/// A page the caller's project does not hold is "not found", the same as an id
/// that never existed.
///
/// Publishes <see cref="DocsChangedEvent"/> on the project's realtime stream
/// once the save is committed, so other sessions showing the wiki can refresh.
/// Fire-and-forget: see <see cref="IRealtimeNotifier"/>.
/// </summary>
public sealed record UpdateDocPageCommand(
    ProjectId ProjectId,
    DocPageId DocPageId,
    int ExpectedVersion,
    string Title,
    string Body,
    DocPageEditorView? Editor)
    : ICommand<Unit>;

/// <summary>
/// The slug is not part of this command. A save changes only the title and body, so the
/// project-unique slug check done at creation still holds.
/// </summary>
public sealed class UpdateDocPageCommandHandler : ICommandHandler<UpdateDocPageCommand, Unit>
{
    private readonly IDocPageRepository _pages;
    private readonly IProjectAccessPolicy _access;
    private readonly IRealtimeNotifier _notifier;
    private readonly ICurrentUser _user;
    private readonly IUnitOfWork _unitOfWork;

    public UpdateDocPageCommandHandler(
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

    public async Task<Unit> HandleAsync(UpdateDocPageCommand command, CancellationToken cancellationToken)
    {
        // Load, access and version are checked in that order before Update runs, so a rejected
        // save changes nothing in memory either.
        var page = await DocPageCommands.LoadAsync(_pages, command.DocPageId, command.ProjectId, cancellationToken);
        await _access.EnsureCanAccessAsync(page.ProjectId, cancellationToken);
        DocPageVersioning.EnsureVersionMatches(page, command.ExpectedVersion);

        var editor = DocPageCommands.ResolveEditor(command.Editor, _user);
        // Update appends a history snapshot of the new state. That snapshot is what
        // ListDocPageHistory returns and what a later rollback can target.
        page.Update(command.Title, command.Body, editor);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Publishes the title as it stands after the update, which may differ from the title other
        // sessions are still showing.
        await DocPageCommands.PublishAsync(_notifier, page, editor.Kind, "updated", cancellationToken);
        return Unit.Value;
    }
}
