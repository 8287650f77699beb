using System.Diagnostics;
using Codon.Worker.Contracts;
using Google.Protobuf;

namespace Codon.Worker;

/// <summary>
/// How agents report on a git-job — a Send to the controller, so the UI that asked for the work
/// can watch it happen.
/// </summary>
/// <param name="jobId">The controller's <c>queued_job.id</c>.</param>
/// <param name="send">The stream's send.</param>
/// <param name="secrets">Secrets to scrub out of anything reported.</param>
/// <param name="request">Sends a message and waits for the controller's answer to its request id.</param>
public sealed class JobReporter(
    string jobId,
    Func<WorkerMessage, CancellationToken, Task> send,
    IReadOnlyList<string>? secrets = null,
    Func<WorkerMessage, string, CancellationToken, Task<string>>? request = null)
{
    /// <summary>
    /// A null list becomes empty, so Scrub returns its input as it is.
    /// </summary>
    private readonly IReadOnlyList<string> _secrets = secrets ?? Array.Empty<string>();

    public const string UnconfirmedReport =
        "Report submitted to the platform maintainers. Thank you — continue with your task.";

    public string JobId { get; } = jobId;

    public Task StatusAsync(string status, string detail, CancellationToken cancellationToken) =>
        StatusAsync(status, detail, mergeOutcome: null, cancellationToken);

    public Task StatusAsync(
        string status, string detail, MergeOutcome? mergeOutcome, CancellationToken cancellationToken = default) =>
        send(
            new WorkerMessage { JobStatus = new JobStatusUpdate
            {
                JobId = jobId, Status = status, Detail = Scrub(detail ?? string.Empty),
                MergeOutcome = mergeOutcome,
            } },
            cancellationToken);

    public Task EventAsync(string kind, string text, CancellationToken cancellationToken = default) =>
        send(
            new WorkerMessage { JobEvent = new JobTelemetry { JobId = jobId, Kind = kind, Text = Scrub(text), Data = string.Empty } },
            cancellationToken);

    /// <summary>
    /// A commit sha and the note that explains it, sent as a <c>reasons</c> event.
    /// </summary>
    public Task ReasonsAsync(string commitSha, string note, CancellationToken cancellationToken) =>
        send(
            new WorkerMessage { JobEvent = new JobTelemetry
            {
                JobId = jobId, Kind = "reasons", Text = Scrub(commitSha), Data = Scrub(note),
            } },
            cancellationToken);

    /// <summary>
    /// An event of the given kind, tagged with a segment id.
    /// </summary>
    public Task SegmentAsync(string kind, string text, string segmentId, CancellationToken cancellationToken) =>
        send(
            new WorkerMessage { JobEvent = new JobTelemetry
            {
                JobId = jobId, Kind = kind, Text = Scrub(text), Data = segmentId,
            } },
            cancellationToken);

    /// <summary>
    /// One piece of an agent's streamed commentary — as it happens, not when it finishes.
    /// <c>segmentId</c> groups the pieces into the turn they belong to.
    /// </summary>
    public Task DeltaAsync(
        string segmentId, string kind, string agent, string text, CancellationToken cancellationToken) =>
        send(
            new WorkerMessage { Delta = new JobDelta
            {
                JobId = jobId, SegmentId = segmentId, Kind = kind, Agent = agent, Text = Scrub(text),
            } },
            cancellationToken);

    /// <summary>
    /// Raise a flag on the review — a named place in a file, with a finding attached.
    /// </summary>
    public Task FlagAsync(
        string file, int startLine, int endLine, string message, CancellationToken cancellationToken) =>
        send(
            new WorkerMessage { Flag = new RaiseFlag
            {
                JobId = jobId, File = file, StartLine = startLine, EndLine = endLine, Message = Scrub(message),
            } },
            cancellationToken);

    /// <summary>Open a note on the review — a thought that belongs to no particular line.</summary>
    public Task NoteAsync(string kind, string text, CancellationToken cancellationToken) =>
        send(
            new WorkerMessage { Note = new ReviewNote { JobId = jobId, Kind = kind, Text = Scrub(text) } },
            cancellationToken);

    /// <summary>
    /// A structured report of something seen while doing the job that wasn't the job — a panel
    /// collapsing, a control nothing obeys, an instruction that needed inventing.
    /// </summary>
    public Task FindingAsync(
        string title, string description, string area, string severity, CancellationToken cancellationToken) =>
        send(
            new WorkerMessage { Finding = new ReportFinding
            {
                JobId = jobId, Title = Scrub(title), Description = Scrub(description),
                Area = area, Severity = severity,
            } },
            cancellationToken);

    /// <summary>
    /// Send a named tool's issue to its maintainers — name, title and description scrubbed here.
    /// A <paramref name="reportId"/> continues an open report; <paramref name="withdraw"/> retracts
    /// one.  Returns the controller's answer, for the agent to see: <see cref="UnconfirmedReport"/>
    /// when no request channel is wired.
    /// </summary>
    public async Task<string> ToolReportAsync(
        string agent, string toolName, string title, string description, string reportId, bool withdraw,
        CancellationToken cancellationToken)
    {
        var message = new WorkerMessage { ToolReport = new ReportToolIssue
        {
            JobId = jobId, Agent = agent, ToolName = Scrub(toolName),
            Title = Scrub(title), Description = Scrub(description),
            RequestId = Guid.NewGuid().ToString("N"),
            ReportId = reportId?.Trim() ?? string.Empty, Withdraw = withdraw,
        } };
        if (request is null)
        {
            // With no request channel the report is only sent, and the agent still gets a fixed
            // answer.
            await send(message, cancellationToken);
            return UnconfirmedReport;
        }
        // The same request id is in the message and given to the request channel, so the
        // controller's answer can be matched to this report.
        return await request(message, message.ToolReport.RequestId, cancellationToken);
    }

    /// <summary>The review entries the controller holds for this job; empty when no request channel is wired.</summary>
    public async Task<string> FetchReviewEntriesAsync(CancellationToken cancellationToken)
    {
        if (request is null)
        {
            // Nothing is sent when there is no request channel.
            return string.Empty;
        }

        // A fresh id for each fetch. The "N" format is 32 hex digits with no hyphens.
        var requestId = Guid.NewGuid().ToString("N");
        var answer = await request(
            new WorkerMessage { FetchReviewEntries = new FetchReviewEntries { JobId = jobId, RequestId = requestId } },
            requestId, cancellationToken);
        return answer;
    }

    /// <summary>
    /// Send a screenshot of what's on screen, with its content type.  A report, so no answer comes back.
    /// </summary>
    public Task ScreenshotAsync(
        string target, string contentType, byte[] image, CancellationToken cancellationToken) =>
        send(new WorkerMessage { Screenshot = new ReportScreenshot
        {
            JobId = jobId, Target = target, ContentType = contentType,
            Image = ByteString.CopyFrom(image),
        } }, cancellationToken);

    public string Scrub(string text)
    {
        // Null or empty text, or having no secrets, returns the input unchanged.
        if (_secrets.Count == 0 || string.IsNullOrEmpty(text))
        {
            return text;
        }
        foreach (var secret in _secrets)
        {
            if (!string.IsNullOrEmpty(secret))
            {
                // Empty secrets are skipped because string.Replace throws on an empty old value.
                // Matching is ordinal and case-sensitive.
                text = text.Replace(secret, "••••••", StringComparison.Ordinal);
            }
        }
        return text;
    }

    /// <summary>
    /// Runs the work while a log event reports the elapsed time every 20 seconds. Returns the
    /// work's result, or rethrows its exception once the heartbeat has stopped.
    /// </summary>
    public async Task<T> WhileWorkingAsync<T>(
        string message, Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken)
    {
        // Linked to the caller's token so that cancelling the caller also stops the heartbeat.
        using var beatCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var beat = BeatAsync(message, beatCts.Token);
        try
        {
            // The work gets the caller's token, not the beat token, so stopping the heartbeat
            // never cancels the work.
            return await work(cancellationToken);
        }
        finally
        {
            // Stop the heartbeat and wait for it before returning or rethrowing, so no "still
            // working" event is sent after the work has ended. Only cancellation is swallowed
            // here.
            await beatCts.CancelAsync();
            try { await beat; } catch (OperationCanceledException) { }
        }
    }

    private async Task BeatAsync(string message, CancellationToken cancellationToken)
    {
        var elapsed = Stopwatch.StartNew();
        while (!cancellationToken.IsCancellationRequested)
        {
            // The first heartbeat comes only after 20 seconds, so work that finishes sooner sends
            // none. Cancelling this delay throws OperationCanceledException, which ends the loop
            // and is swallowed where the beat is awaited.
            await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken);
            try
            {
                // For example, message "Building" at 40.4 seconds sends "Building (40s)…". The "0"
                // format rounds to whole seconds.
                await EventAsync("log", $"{message} ({elapsed.Elapsed.TotalSeconds:0}s)…", cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A heartbeat that fails is not the build's problem.
            }
        }
    }
}
