/*
 * Declares an immutable record that carries a project's settings next to matching values named
 * with a Default prefix; being a positional record, it compares equal by value across every field.
 */
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace Codon.Contracts.Delivery;

/// <summary>
/// The project's counts and token budgets are nullable ints, while its flags are plain bools. Among
/// the defaults, only the three token budgets stay nullable; the other default counts and the
/// screenshot limit are plain ints.
/// </summary>
public sealed record ProjectSettingsView(
    int? MaxParallelJobs,
    int? MaxReviewRounds,
    bool DesktopEnvironment,
    bool BrowserAutomation,
    bool AutoMilestoneMerge,
    bool DocsPass,
    int? MaxQaRounds,
    int? ItemTokenBudget,
    int? ReviewTokenBudget,
    int? MilestoneTokenBudget,
    string LongTermPlan,
    bool Autopilot,
    int? AutopilotMaxIterations,
    int? ScreenshotLimit,
    bool AssistantToolReportAccess,
    string Model,
    string CoderModel,
    string ReviewerModel,
    string QaModel,
    int DefaultMaxParallelJobs,
    int DefaultMaxReviewRounds,
    int DefaultMaxQaRounds,
    int? DefaultItemTokenBudget,
    int? DefaultReviewTokenBudget,
    int? DefaultMilestoneTokenBudget,
    int DefaultScreenshotLimit,
    bool DefaultDesktopEnvironment,
    bool DefaultBrowserAutomation,
    bool DefaultAutoMilestoneMerge,
    bool DefaultDocsPass,
    bool DefaultAutopilot,
    bool ReportToolEnabled);
