using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>
/// A tool collection every agent driver always offers, whatever the job's
/// toolsets. Its single tool lets the model file a problem or optimization
/// report about one of the tools it was given: it is how agents report
/// problems and optimization opportunities back to Codon instead of working
/// around them silently. A report is a signal for the platform maintainers,
/// whose maintenance agent triages these into work; a report about a tool that
/// is missing from the catalog is a report that the catalog itself is stale. It
/// never changes the current task's control flow, and duplicate filings are
/// collapsed by the platform. Repeat filings carry the report id the first
/// response named, so the model can amend or withdraw its own report instead
/// of filing redundant ones.
/// </summary>
public sealed class ReportTools
{
    private string agent;

    private JobReporter reporter;

    /// <summary>
    /// Initializes the collection for one run: the driver's agent identity,
    /// and the reporter that delivers each filing.
    /// </summary>
    public ReportTools(string agent, JobReporter reporter)
    {
        // Every filing carries this agent identity, whichever tool the report is about.
        this.agent = agent;
        this.reporter = reporter;
    }

    /// <summary>
    /// Reports a problem or an optimization request about the named tool. The
    /// report reaches the platform maintainers, who triage reports into work.
    /// Reporting is never a precondition of the current task: continue with
    /// your own plan afterwards.
    /// </summary>
    /// <param name="toolName">
    /// The exact name of the tool the report is about.
    /// </param>
    /// <param name="title">
    /// A short, specific title for the issue or the improvement requested.
    /// </param>
    /// <param name="description">
    /// A detailed description: what the tool did or lacks, the impact on the
    /// work of the agent, and the improvement that would help most.
    /// </param>
    /// <param name="reportId">
    /// The id of a report already filed about this tool: pass it to amend that
    /// report's title or description, or together with
    /// <paramref name="withdraw"/> to withdraw it. Omit it to file a new
    /// report.
    /// </param>
    /// <param name="withdraw">
    /// Withdraws the report named by <paramref name="reportId"/> instead of
    /// amending it; requires the id.
    /// </param>
    /// <param name="cancellationToken">
    /// Observed for task cancellation.
    /// </param>
    public async Task<string> ReportToolIssueAsync(
        [Description("The exact name of the tool this report is about.")]
        string toolName,
        [Description("A short, specific title for the issue or request.")]
        string title,
        [Description(
            "A detailed description: what the tool did or lacks, the impact on "
            + "your work, and the improvement you would like.")]
        string description,
        [Description(
            "The id of a report you already filed about this tool: pass it to "
            + "amend its title or description, or together with withdraw to "
            + "withdraw it. Omit it when filing a new report.")]
        string? reportId = null,
        [Description(
            "Set true to withdraw the report named by reportId instead of "
            + "amending it. Defaults to false.")]
        bool withdraw = false,
        CancellationToken cancellationToken = default) =>
        await reporter.ToolReportAsync(
            agent,
            toolName,
            title,
            description,
            reportId,
            withdraw,
            cancellationToken);

    /// <summary>
    /// Gets the collection's tool functions: the one delivery tool every agent
    /// driver always offers.
    /// </summary>
    [RequiresUnreferencedCode("Builds AI functions from tool methods via reflection.")]
    public IReadOnlyList<AIFunction> ToFunctions()
    {
        // AIFunctionFactory.Create builds the tool from this method by reflection. The parameter
        // Description attributes become the schema text the model sees. The defaults make reportId
        // and withdraw optional. The CancellationToken comes from the invocation and is not shown
        // to the model as a parameter.
        return
        [
            AIFunctionFactory.Create(
                ReportToolIssueAsync,
                new AIFunctionFactoryOptions
                {
                    Name = "report_tool_issue",
                    Description =
                        "Report a problem or an optimization request about one of the tools "
                        + "available to you — for example a tool that behaves unexpectedly, "
                        + "returns unhelpful output, is missing an option, or could be "
                        + "improved. The report is sent to the platform maintainers, who "
                        + "triage these into work, so file one report per distinct problem: "
                        + "the response lists the known reports for the tool, an identical "
                        + "report is not filed twice, and a mistaken report is amended or "
                        + "withdrawn by calling this tool again with its report id instead of "
                        + "sending a follow-up message. It does not change the current task.",
                }),
        ];
    }
}
