/*
 * Covers project listing, overview, activity and deletion, repository browsing and global search
 * through JobHost. The constructor seeds two git projects; StartRunAsync adds a run whose
 * milestone and work items feed the overview and search results.
 */
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Application.Delivery;
using Codon.Application.Projects;
using Codon.Application.Providers;
using Codon.Application.Search;
using Codon.Contracts.Providers;
using Codon.Domain.Assistant;

namespace Codon.Tests.Application.Jobs;

public class ProjectJobTests
{
    private readonly JobHost host = new();
    private static readonly Codon.Domain.Common.ProjectId P = JobHost.Project;

    /// <summary>
    /// "acme/app" matches JobHost.Project, and "acme/web" gives a second project with no run.
    /// </summary>
    public ProjectJobTests() => host.Git.Projects.AddRange([new("acme/app", "App", "acme/app", null), new("acme/web", "Web", "acme/web", "site")]);

    [Fact]
    public async Task Projects_are_listed_with_their_overview_and_activity_and_deleted()
    {
        Assert.Equal(["App", "Web"], (await host.Query(new ListProjectsQuery())).Select(p => p.Name));
        var run = await host.StartRunAsync();
        var form = host.WorkItems.Rows.Single(w => w.Title == "Form").Id;
        var job = host.Jobs.Rows.Single(j => j.RunId == run.Id && j.WorkItemId == form);
        // A log event on the Form job becomes the one activity entry.
        await host.Events.AppendAsync(job.Id, "log", "compiling", null, default);

        var rows = (await host.Query(new GetProjectsOverviewQuery())).ToDictionary(r => r.Project.Id);
        // The app project shows an active run on "Login flow" with 2 queued jobs; the web project
        // has none.
        Assert.Equal((true, "Login flow", 2), (rows["acme/app"].State.HasActiveRun, rows["acme/app"].State.Milestone!.Title, rows["acme/app"].State.JobCounts.Queued));
        Assert.False(rows["acme/web"].State.HasActiveRun);
        Assert.Equal("Login flow", (await host.Query(new GetProjectOverviewQuery(P)))!.State.Milestone!.Title);
        var entry = Assert.Single(await host.Query(new GetProjectActivityQuery(P, 10)));
        Assert.Equal(("Form", "compiling"), (entry.JobTitle, entry.Text));

        await host.Send(new DeleteProjectCommand(P));
        // Deleting a project records an EraseAsync notice.
        Assert.Contains("EraseAsync", host.Notices);
        host.Allowed = false;
        await Assert.ThrowsAsync<AccessDeniedException>(() => host.Send(new DeleteProjectCommand(P)));
    }

    [Fact]
    public async Task The_repository_is_browsed_by_files_commits_diffs_and_comparisons()
    {
        var git = host.Git;
        // Commit 'b' has 'a' as parent and touches two paths, so its diff lists two files.
        git.Commit('a', "init", null, "README.md");
        git.Commit('b', "login", 'a', "src/login.cs", "README.md");
        // The trailing newline is not a line, so the file has 2 lines in total.
        git.Files["README.md"] = "# App\nline two\n";
        git.Tree.AddRange([new("README.md", "README.md", "blob"), new("src", "src", "tree")]);

        Assert.Equal(["README.md", "src"], (await host.Query(new GetRepositoryTreeQuery(P, "main", null, 0, 50))).Value!.Entries.Select(e => e.Name));
        // Only "line two" comes back, resolved to 'b', the newest commit on main.
        var file = (await host.Query(new GetRepositoryFileQuery(P, "main", "README.md", 2, 1, null, null))).Value!;
        Assert.Equal(("line two", 2, JobHost.GitFake.Sha('b')), (file.Content, file.TotalLines, file.ResolvedCommit));
        // The parent is written out as forty 'a' characters, the SHA of commit 'a'.
        Assert.Equal(["a" + new string('a', 39)], (await host.Query(new GetRepositoryCommitQuery(P, "main"))).Value!.ParentShas);
        var diff = (await host.Query(new GetRepositoryCommitDiffQuery(P, "main", "src/login.cs"))).Value!;
        Assert.Equal((2, "+login"), (diff.Files.Count, diff.File!.Diff));
        var compare = (await host.Query(new GetRepositoryComparisonQuery(P, JobHost.GitFake.Sha('a'), "main"))).Value!;
        // Paths follow the order in which commit 'b' lists them.
        Assert.Equal(["src/login.cs", "README.md"], compare.Changes.Select(c => c.Path));

        // An unknown ref yields a NotFound failure instead of an exception, while denied access
        // below throws.
        Assert.Equal(GitCodeFailure.NotFound, (await host.Query(new GetRepositoryCommitQuery(P, "nope"))).Failure);
        host.Allowed = false;
        await Assert.ThrowsAsync<AccessDeniedException>(() => host.Query(new GetRepositoryTreeQuery(P, "main", null, 0, 50)));
    }

    [Fact]
    public async Task Global_search_groups_hits_across_the_listed_projects()
    {
        await host.StartRunAsync();
        var conversation = Conversation.Create(P, "Login ideas", "alice");
        host.Conversations.Rows.Add(conversation);
        var other = Conversation.Create(new("acme/web"), "Chat", "alice");
        host.Conversations.Rows.Add(other);
        host.Messages.Rows.Add(ChatMessage.FromUser(other.Id, 0, "alice", "the login page is slow"));

        // Surrounding spaces are trimmed before matching. The hits include the "Login flow"
        // milestone and the two conversations, one titled "Login ideas" and one matched through a
        // message in "acme/web".
        var results = await host.Query(new SearchGlobalQuery(" login "));
        var groups = results.Groups.ToDictionary(g => g.Kind, g => g.Items);
        Assert.Equal(["Milestones", "Conversations"], groups.Keys);
        Assert.Equal(["Login ideas", "Chat"], groups["Conversations"].Select(h => h.Title));
        // The second hit carries its project's name and shows that the match came from a message.
        Assert.Equal(("Web", "Messages"), (groups["Conversations"][1].ProjectName, groups["Conversations"][1].MatchedField));
        Assert.Equal(["WorkItems", "Jobs"], (await host.Query(new SearchGlobalQuery("form"))).Groups.Select(g => g.Kind));
        // A term with no hits gives no groups, not empty ones.
        Assert.Empty((await host.Query(new SearchGlobalQuery("x"))).Groups);
    }
}
