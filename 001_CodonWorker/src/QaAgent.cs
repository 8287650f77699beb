/*
 * Builds two read-only milestone reviewers, a security reviewer and an application tester, as
 * agent definitions. Each system prompt is joined from a head, environment text chosen by the
 * backend, and a tail. The definition also takes the job's model settings and a supplied tool
 * list. CreateSecurityPrompt and CreateTestPrompt write the opening user message, which names the
 * base/head commit pair and lists any findings already recorded. QaTools supplies the tools:
 * terminals, readers for the reasons recorded for lines, a diff and a changed-file list fixed to
 * one commit pair, and a finding reporter that stamps each report with the review's area. Because
 * the definitions need the tools, QaTools.ToFunctions() is built first and passed to a
 * Create...Definition method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Codon.Worker.Contracts;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

public static class QaAgent
{
    /// <summary>
    /// Ends mid-sentence with no full stop, because SecurityPromptFragment completes it by
    /// appending a space, backend.EnvironmentPhrase and ". ".
    /// </summary>
    private const string SecurityPromptHead = """
        You are Codon's milestone security reviewer. A milestone's work is finished on its integration
        branch; you review the whole milestone's change against the base branch for security problems,
        read-only. You never edit code.

        Use `git_diff` and `changed_files` to see the milestone's change, the `read`, `list` and `grep`
        tools to open and search files for context, `bash` to run analyzers, linters, dependency audits
        or security scanners, and `reason_for_lines` / `last_reason` to read the intent recorded for
        the lines you review
        """;

    // Docker and native differ only in where the sandbox is, and in what holds the workspace and
    // what the host filesystem is, so the review instructions are otherwise identical:
    // EnvironmentPhrase carries the backend's sandbox description while the shapes stay here.
    private const string SecurityDockerEnvironment = """
        You work inside one Docker container:
        `/workspace` is the project (a bare path is relative to it), the file tools and `bash` share this one
        filesystem, and you reach anything else with an absolute path. You only read.
        """;
    /// <summary>
    /// Used in place of the container text whenever backend.IsContainer is false.
    /// </summary>
    private const string SecurityNativeEnvironment = """
        You work directly on the host machine, in the local checkout: the checkout is the project (a
        bare path is relative to it) and the file tools and `bash` share this one filesystem. Stay inside
        the checkout: anything outside it belongs to the user's machine and needs the user's explicit
        confirmation, so do not roam the host filesystem. You only read.
        """;
    /// <summary>
    /// Joined after the fragment with one blank line between them.
    /// </summary>
    private const string SecurityPromptTail = """
        Look for the OWASP Top 10 and any injection, authentication, authorisation, secret-handling,
        deserialisation, SSRF or cryptographic mistakes introduced by this milestone. Focus on the
        milestone's change; do not audit pre-existing code unrelated to it.

        For every real, actionable problem, call `report_finding` once with a specific title, a detailed
        description (what, where, impact, and the fix) and a severity. Do not report style nits, and never
        report a problem that already exists in the findings listed to you. If you find nothing, report
        nothing and finish.
        """;

    /// <summary>
    /// Unlike the security head, this ends in a full stop, and TestPrompt never inserts
    /// EnvironmentPhrase; all environment wording comes from the two variants below.
    /// </summary>
    private const string TestPromptHead = """
        You are Codon's milestone application tester. A milestone's work is finished on its integration
        branch; you exercise the application as far as you can and report what is broken, read-only. You
        never edit code.
        """;
    private const string TestDockerEnvironment = """
        Use `bash` to run inside the project's container: build the app, run its unit and integration
        tests, and start it. Read the repository (README, scripts, config) with the `read`, `list` and `grep`
        tools to learn how to build, test and run it. You work inside one container: `/workspace` is the
        project (a bare path is relative to it), the file tools and `bash` share this one filesystem, and you
        reach anything else with an absolute path.
        """;
    private const string TestNativeEnvironment = """
        Use `bash` to run directly on the host machine: build the app, run its unit and integration
        tests, and start it. Read the repository (README, scripts, config) with the `read`, `list` and `grep`
        tools to learn how to build, test and run it. You work directly on the host in the local checkout:
        the checkout is the project (a bare path is relative to it) and the file tools and `bash` share this
        one filesystem. Stay inside the checkout: anything outside it belongs to the user's machine and
        needs the user's explicit confirmation, so do not roam the host filesystem.
        """;
    /// <summary>
    /// The {ScreenshotHint} token is literal text in a non-interpolated raw string and is
    /// substituted only by the Replace call in TestPrompt. If either side is renamed alone, the
    /// token reaches the model verbatim.
    /// </summary>
    private const string TestPromptTail = """
        Then exercise it as far as possible. Any command that runs longer than a minute (a dev server) is
        detached into a background terminal you manage by id — start the app that way, then drive it.
        {ScreenshotHint}

        For every real defect — a failing test, a crash, a broken flow, a visual defect, an incorrect
        result — call `report_finding` once with a specific title, a detailed description (what you did,
        what happened, what you expected) and a severity. Do not report environment or tooling problems
        you could work around, and never report a defect that already exists in the findings listed to
        you. If everything works, report nothing and finish.
        """;

    /// <summary>
    /// Ends with a single newline so the notice that CreateDefinition appends after this prompt
    /// starts on its own line.
    /// </summary>
    private static string SecurityPrompt(IExecutionBackend backend) =>
        string.Join(
            "\n\n",
            [SecurityPromptFragment(backend), SecurityPromptTail.TrimEnd()]) + "\n";

    // The environment instructions split into a fragment: the head is identical in both modes and
    // only the sandbox sentence changes.
    private static string SecurityPromptFragment(IExecutionBackend backend) =>
        SecurityPromptHead.TrimEnd() + " " + backend.EnvironmentPhrase + ". "
        + (backend.IsContainer ? SecurityDockerEnvironment : SecurityNativeEnvironment).TrimEnd();

    /// <summary>
    /// Has the same shape as SecurityPrompt: parts joined by blank lines plus one trailing newline,
    /// with the screenshot hint substituted afterwards.
    /// </summary>
    private static string TestPrompt(AssignJob job, IExecutionBackend backend)
    {
        var prompt = string.Join(
            "\n\n",
            [
                TestPromptHead.TrimEnd(),
                (backend.IsContainer ? TestDockerEnvironment : TestNativeEnvironment).TrimEnd(),
                TestPromptTail.TrimEnd(),
            ]) + "\n";
        // An ordinal Replace swaps every occurrence of the token, and the tail holds exactly one.
        return prompt.Replace("{ScreenshotHint}", ScreenshotHint(job), StringComparison.Ordinal);
    }

    /// <summary>
    /// Pairs with CreateSecurityPrompt and with tools whose git_diff, changed_files and
    /// report_finding names match what the prompt tells the model to call.
    /// </summary>
    public static Codon.Agents.AgentDefinition CreateSecurityDefinition(
        AssignJob job,
        IExecutionBackend backend,
        IReadOnlyList<AIFunction> tools) =>
        CreateDefinition(job, backend, tools, "codon-security", SecurityPrompt(backend));

    public static Codon.Agents.AgentDefinition CreateTestDefinition(
        AssignJob job,
        IExecutionBackend backend,
        IReadOnlyList<AIFunction> tools) =>
        CreateDefinition(job, backend, tools, "codon-tester", TestPrompt(job, backend));

    /// <summary>
    /// Blank or whitespace-only model, base URL and token values from the job become null, so none
    /// of them is passed as an empty string. The working directory comes from the backend rather
    /// than from the workspace given to QaTools. Excluding the built-in shell, terminal, write and
    /// edit tools leaves the supplied tools as the way to run commands.
    /// </summary>
    private static Codon.Agents.AgentDefinition CreateDefinition(
        AssignJob job,
        IExecutionBackend backend,
        IReadOnlyList<AIFunction> tools,
        string name,
        string prompt) => new()
        {
            Name = name,
            Model = string.IsNullOrWhiteSpace(job.LlmModel) ? null : job.LlmModel,
            ProviderBaseUrl = string.IsNullOrWhiteSpace(job.LlmBaseUrl) ? null : job.LlmBaseUrl,
            ProviderApiKey = string.IsNullOrWhiteSpace(job.LlmToken) ? null : job.LlmToken,
            WorkingDirectory = backend.HostWorkDir,
            RestrictToAllowedTools = false,
            ExcludedBuiltInTools = ["shell", "terminal", "write", "edit"],
            Tools = tools,
            SystemPrompt = prompt + AgentEnvironment.Notice(job, backend),
            SubAgents = [],
        };

    /// <summary>
    /// The baseSha and headSha passed here must be the same pair given to QaTools. The prompt tells
    /// the model that git_diff and changed_files compare exactly these commits, and it tells the
    /// model not to rebuild the diff itself.
    /// </summary>
    public static string CreateSecurityPrompt(AssignJob job, string baseSha, string headSha) =>
        $"""
        Review the milestone's changes on {job.JobBranch} against {job.BaseBranch} for security problems.

        You are reviewing commit {headSha} (the milestone's finished state) against {baseSha} (the commit
        the milestone branched from). `git_diff` and `changed_files` already compare exactly {baseSha}
        against {headSha}, so call them to see the change — do not rebuild the diff yourself with `bash`.

        Milestone: {job.WorkItemTitle}
        {Findings(job.ExistingFindings)}
        Start with `changed_files` and `git_diff`, read what you need, run any scanners, then report each
        real problem with `report_finding`.
        """;

    public static string CreateTestPrompt(AssignJob job, string baseSha, string headSha) =>
        $"""
        Test the milestone's application on {job.JobBranch}.

        The milestone's change is commit {headSha} (its finished state) against {baseSha} (the commit it
        branched from). `git_diff` and `changed_files` already compare exactly {baseSha} against
        {headSha}, so use them to see the change — do not rebuild the diff yourself with `bash`.

        Milestone: {job.WorkItemTitle}
        {Findings(job.ExistingFindings)}
        Learn how to build, test and run the app, run its tests, start it and exercise it as far as you
        can, then report each real defect with `report_finding`.
        """;

    /// <summary>
    /// Either flag alone is enough for the capture hint. For example, DesktopEnvironment false with
    /// BrowserAutomation true still returns the capture_screenshot sentence; only both false gives
    /// the output-and-tests sentence.
    /// </summary>
    private static string ScreenshotHint(AssignJob job)
    {
        if (!job.DesktopEnvironment && !job.BrowserAutomation)
        {
            return "No screen or browser is enabled for this project, so verify behaviour through its output and tests.";
        }

        return "Use `capture_screenshot` to look at what the app renders (a desktop app on the virtual display, or a web page with the browser target and a url) and judge it visually.";
    }

    /// <summary>
    /// Whitespace-only input counts as no findings and yields an empty string. Otherwise the block
    /// starts with a blank line and ends with a newline so it sits apart from the Milestone line in
    /// the interpolated prompt.
    /// </summary>
    private static string Findings(string existingFindings) =>
        string.IsNullOrWhiteSpace(existingFindings)
            ? string.Empty
            : "\n\nFindings already recorded for this milestone — do NOT report any of these again:\n" + existingFindings + "\n";
}

/// <summary>
/// The worker's tools for QA agents: terminals, the recorded reasons for lines, the milestone's
/// diff and changed files, and recording findings to triage with the diff range and the declared
/// impact area already bound to the review.
/// </summary>
public sealed class QaTools
{
    private readonly string _workspace;
    /// <summary>
    /// Together with _headSha, this fixes the commit range that every git_diff and changed_files
    /// call compares, whatever the model asks.
    /// </summary>
    private readonly string _baseSha;
    private readonly string _headSha;
    /// <summary>
    /// Attached to every finding this instance reports, so the model never supplies it.
    /// </summary>
    private readonly string _area;
    private readonly WorkerOptions _options;
    private readonly JobReporter _reporter;
    private readonly ReasonTools _reasonReader;
    private readonly Terminals _terminals;

    /// <summary>
    /// The reason reader works on the workspace path, while the terminals run through the backend,
    /// so commands execute wherever the backend places them.
    /// </summary>
    public QaTools(string workspace, IExecutionBackend backend, string baseSha, string headSha,
        string area, WorkerOptions options, JobReporter reporter)
    {
        _workspace = workspace;
        _baseSha = baseSha;
        _headSha = headSha;
        _area = area;
        _options = options;
        _reporter = reporter;
        _reasonReader = new ReasonTools(workspace, options);
        _terminals = new Terminals(backend, string.Empty, options, reporter);
    }

    /// <summary>
    /// A null path diffs the whole base-to-head range. AIFunctionFactory turns the Description
    /// attributes into the parameter descriptions the model sees.
    /// </summary>
    public Task<string> GitDiffAsync(
        [Description("An optional path to limit the diff to; omit for the whole change.")]
        string? path = null,
        CancellationToken cancellationToken = default)
        => GitRange.DiffAsync(_workspace, _options, _baseSha, _headSha, path, cancellationToken);

    /// <summary>
    /// Uses the same fixed commit pair as GitDiffAsync, so the file list and the diff always
    /// describe one change.
    /// </summary>
    public Task<string> ChangedFilesAsync(CancellationToken cancellationToken)
        => GitRange.ChangedFilesAsync(_workspace, _options, _baseSha, _headSha, cancellationToken);

    /// <summary>
    /// The reporter receives the title, description and severity text as the model wrote them, plus
    /// the bound area. The fixed acknowledgement is returned only after the reporter's task
    /// completes, so any exception it throws reaches the caller instead.
    /// </summary>
    public async Task<string> ReportFindingAsync(
        [Description("A short, specific title for the finding.")] string title,
        [Description("A detailed description: what the problem is, where it is, the impact, and how to reproduce or fix it.")]
        string description,
        [Description("Severity: Low, Medium, High or Critical.")] string severity,
        CancellationToken cancellationToken)
    {
        await _reporter.FindingAsync(title, description, _area, severity, cancellationToken);
        return "finding recorded";
    }

    /// <summary>
    /// Reflection is needed because AIFunctionFactory reads these methods' parameters and
    /// attributes to build the tool schemas. The terminal and reason tools come first, followed by
    /// the three milestone tools, whose names must match the prompts above.
    /// </summary>
    [RequiresUnreferencedCode("Builds AI functions from tool methods via reflection.")]
    public IReadOnlyList<AIFunction> ToFunctions() =>
        [
            .._terminals.ToFunctions(),
            .._reasonReader.ToFunctions(),
            AIFunctionFactory.Create(
                GitDiffAsync,
                new AIFunctionFactoryOptions
                {
                    Name = "git_diff",
                    Description = "Show the milestone's change since it branched from the base branch, optionally limited to a path.",
                }),
            AIFunctionFactory.Create(
                ChangedFilesAsync,
                new AIFunctionFactoryOptions
                {
                    Name = "changed_files",
                    Description = "List the files the milestone changed relative to the base branch.",
                }),
            AIFunctionFactory.Create(
                ReportFindingAsync,
                new AIFunctionFactoryOptions
                {
                    Name = "report_finding",
                    Description = "Report a real problem you found as a finding for triage. Check the findings already listed to you first and never report a duplicate.",
                }),
        ];
}
