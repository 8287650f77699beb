/*
 * A fixed notification title for QA findings, plus action codes for retrying a job or a run.
 */
using System.Text.Json;

namespace Codon.Contracts.Projects;

public static class AppNotificationTitle
{
    public const string QaFindings = "QA findings";
}

public static class AppNotificationAction
{
    public const string RetryJob = "retry-job";
    public const string RetryRun = "retry-run";
}
