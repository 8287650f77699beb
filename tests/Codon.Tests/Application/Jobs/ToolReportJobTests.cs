/*
 * Drives one scenario through the JobHost's Send and Query. An agent files tool reports against
 * git, and then admin commands and the assistant-scoped queries list, read, triage and delete
 * them. Each step depends on the state the earlier steps leave, so their order matters: the first
 * report's id, the amended description and the Duplicate triage all feed later assertions.
 * Assistant access is checked twice. It is refused at first, then allowed once project settings
 * that enable it are added to the host's settings rows.
 */
using Codon.Application.Abstractions;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Application.Diagnostics;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace Codon.Tests.Application.Jobs;

public class ToolReportJobTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own host and no
    /// reports carry over between tests.
    /// </summary>
    private readonly JobHost host = new();
    private static readonly ProjectId P = JobHost.Project;

    /// <summary>
    /// Every submission targets the "git" tool in project P under job "job-1". The optional id
    /// picks an existing report to amend or withdraw, and is passed on as a string or as null.
    /// </summary>
    private Task<ToolReportOutcome> Submit(string agent, string? title, string? description, Guid? id = null, bool withdraw = false) =>
        host.Send(new SubmitToolReportCommand(agent, "git", title, description, id?.ToString(), withdraw, P, "job-1"));

    [Fact]
    public async Task Agents_file_tool_reports_that_admins_and_the_assistant_list_read_triage_and_delete()
    {
        // The first report's id is kept, because later duplicates and triage point at it.
        var push = (await Submit("coder", "Push fails", "rejected")).ReportId!.Value;
        // This differs only in agent case, title case and a trailing '!', yet it is expected to
        // come back as Duplicate carrying the first report's id rather than creating a new report.
        var again = await Submit("Coder", "push FAILS!", "again");
        Assert.Equal((ToolReportOutcomeKind.Duplicate, push), (again.Kind, again.ReportId!.Value));
        var clone = (await Submit("coder", "Clone fails", null)).ReportId!.Value;
        // With the clone id and no title, the call amends that report's description; the later
        // assistant read returns "timeout on clone".
        Assert.Equal(ToolReportOutcomeKind.Amended, (await Submit("coder", null, "timeout on clone", clone)).Kind);
        // A different agent withdrawing the clone report is Rejected, so two reports are still
        // open below.
        Assert.Equal(ToolReportOutcomeKind.Rejected, (await Submit("reviewer", null, null, clone, withdraw: true)).Kind);

        var open = await host.Query(new ListToolReportsQuery(ToolReportStatus.Open));
        Assert.Equal(2, open.Reports.Count);
        // Marks clone as a duplicate of push, which takes clone out of Open.
        await host.Send(new TriageToolReportCommand(new(clone), ToolReportStatus.Duplicate, null, new(push)));
        // Deleting push fails here, while push is Open and clone names it as its duplicate target.
        // The same delete succeeds later, once push is resolved and clone has been reopened.
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new DeleteToolReportCommand(new(push))));

        // From here the execution context acts as "alice" in P, so the assistant-scoped calls
        // apply project access rules.
        host.Services.GetRequiredService<IAgentExecutionContext>().Assign("alice", P);
        // With no project settings row granting assistant tool-report access, listing is refused.
        await Assert.ThrowsAsync<AccessDeniedException>(() => host.Query(new ListAssistantToolReportsQuery(null, null, null)));
        // Adding settings with assistant tool-report access switched on to the host's in-memory
        // rows lifts the refusal.
        var settings = ProjectSettings.Create(P);
        settings.SetAssistantToolReportAccess(true);
        host.Settings.Rows.Add(settings);
        // The filter "GIT" still matches reports filed with "git". Combined with the Duplicate
        // status, it leaves only clone.
        Assert.Equal(clone, Assert.Single((await host.Query(new ListAssistantToolReportsQuery("GIT", null, ToolReportStatus.Duplicate))).Reports).Id);
        Assert.Equal("timeout on clone", (await host.Query(new ReadAssistantToolReportQuery(clone))).Description);
        // Batch triage returns one outcome per id in order. Clone reopens, while the random Guid
        // matches no report and yields a failed outcome instead of an exception.
        var outcomes = await host.Send(new TriageAssistantToolReportsCommand([clone, Guid.NewGuid()], ToolReportStatus.Open, null, null));
        Assert.Equal([true, false], outcomes.Select(o => o.Succeeded));

        Assert.True(Assert.Single(await host.Send(new TriageToolReportsCommand([new(push)], ToolReportStatus.Resolved, "fixed", null))).Succeeded);
        // Push is resolved now and clone was reopened, so this delete goes through.
        await host.Send(new DeleteToolReportCommand(new(push)));
        var all = await host.Query(new ListToolReportsQuery(null));
        Assert.Equal(["Clone fails"], all.Reports.Select(r => r.Title));
        // There are three status counts, and only the first is 1, which matches the single report
        // left.
        Assert.Equal([1, 0, 0], all.StatusCounts.Select(c => c.Count));
    }
}
