/*
 * Takes one doc page through create, update, rollback and delete, checking versions, history, slug
 * uniqueness and change notices.
 */
using Codon.Application.Abstractions;
using Codon.Application.Docs;
using Codon.Domain.Docs;

namespace Codon.Tests.Application.Jobs;

public class DocsJobTests
{
    private readonly JobHost host = new();

    [Fact]
    public async Task Doc_pages_are_created_updated_rolled_back_and_deleted_with_history()
    {
        var p = JobHost.Project;
        // The slug comes out as "getting-started", and the page starts at version 1.
        var id = new DocPageId(await host.Send(new CreateDocPageCommand(p, "Setup", "Getting Started", "v1", null)));
        await host.Send(new UpdateDocPageCommand(p, id, 1, "Setup", "v2", null));
        var history = await host.Query(new ListDocPageHistoryQuery(p, id));
        // Rollback to history entry 0 ("v1") at expected version 2 adds a new entry rather than
        // rewinding. The page reaches version 3, and the history reads v1, v2, v1.
        await host.Send(new RollbackDocPageCommand(p, id, 2, new DocPageHistoryEntryId(history[0].Id), null));

        var page = await host.Query(new GetDocPageQuery(p, id));
        Assert.Equal(("getting-started", "v1", 3, "alice"), (page!.Slug, page.Body, page.Version, page.LastEditedBy!.Id));
        Assert.Equal(["v1", "v2", "v1"], (await host.Query(new ListDocPageHistoryQuery(p, id))).Select(h => h.Body));
        Assert.Equal("getting-started", Assert.Single(await host.Query(new ListDocPagesQuery(p))).Slug);

        // Version 2 is now stale, so the update conflicts. Reusing an existing slug also raises
        // ConcurrencyConflictException.
        await Assert.ThrowsAsync<ConcurrencyConflictException>(() => host.Send(new UpdateDocPageCommand(p, id, 2, "Setup", "stale", null)));
        await Assert.ThrowsAsync<ConcurrencyConflictException>(() => host.Send(new CreateDocPageCommand(p, "Again", "getting-started", "", null)));
        await host.Send(new DeleteDocPageCommand(p, id, null));
        Assert.Empty(await host.Query(new ListDocPagesQuery(p)));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Query(new ListDocPageHistoryQuery(p, id)));
        // Four publishes: create, update, rollback and delete.
        Assert.Equal(4, host.Notices.Count(n => n == "PublishDocsChangedAsync"));
    }
}
