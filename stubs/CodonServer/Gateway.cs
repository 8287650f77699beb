// Stand-in for the Codon server, which is not among the parts and is not rebuilt: the worker
// gateway. It hands out the jobs of --jobs FILE to a matching JobRequest (or to a worker service's
// Hello), kept in memory, and prints every message a worker sends except all but the first heartbeat.
using System.Text.Json.Nodes;
using Codon.Worker.Contracts;
using Google.Protobuf;
using Grpc.Core;

namespace Codon.StandIn.Server;

/// <summary>
/// A job of the file, the text fetch_review_entries answers for it, the event kind on whose
/// first report the server cancels it (none: never), and whether its approval requests are approved.
/// </summary>
public sealed record QueuedJob(AssignJob Job, string ReviewEntries, string? CancelOn = null, bool Approve = false);

/// <summary>The jobs of --jobs FILE in file order; each one is handed out once.</summary>
public sealed class JobQueue(List<QueuedJob> jobs)
{
    /// <summary>
    /// The file is a JSON array of AssignJob in protobuf JSON. An item may also carry
    /// "reviewEntries" and "cancelOn", strings, and "approve", a boolean; they are not AssignJob fields and
    /// are taken off before parsing.
    /// </summary>
    public static JobQueue Load(string path) => new([.. JsonNode.Parse(File.ReadAllText(path))!.AsArray().Select(node =>
    {
        var item = node!.AsObject();
        item.Remove("reviewEntries", out var entries);
        item.Remove("cancelOn", out var cancelOn);
        item.Remove("approve", out var approve);
        return new QueuedJob(JsonParser.Default.Parse<AssignJob>(item.ToJsonString()), entries?.GetValue<string>() ?? string.Empty,
            cancelOn?.GetValue<string>(), approve?.GetValue<bool>() ?? false);
    })]);

    public QueuedJob? Take(JobRequest request)
    {
        lock (jobs)
        {
            // A worker service asks for no project: any job suits it.
            var index = jobs.FindIndex(q => (request.ProjectId.Length == 0 || q.Job.ProjectId == request.ProjectId)
                && (request.JobId.Length == 0 || string.Equals(q.Job.JobId, request.JobId, StringComparison.OrdinalIgnoreCase)));
            if (index < 0) return null;
            var taken = jobs[index];
            jobs.RemoveAt(index);
            return taken;
        }
    }

    /// <summary>A job given out but not finished goes back to the front of the queue.</summary>
    public void Return(QueuedJob job)
    {
        lock (jobs) jobs.Insert(0, job);
    }
}

/// <summary>The gateway; <c>--reclaim SCOPES</c> (comma-separated) sends a worker service a ReclaimStorage after its Hello.</summary>
public sealed class Gateway(JobQueue jobs, ServerTokens tokens, TextWriter log, IConfiguration configuration) : WorkerGateway.WorkerGatewayBase
{
    public override async Task Connect(IAsyncStreamReader<WorkerMessage> requestStream,
        IServerStreamWriter<ServerMessage> responseStream, ServerCallContext context)
    {
        var bearer = context.RequestHeaders.GetValue("authorization");
        if (bearer != $"Bearer {tokens.DeviceToken}" && bearer != $"Bearer {tokens.WorkerToken}")
            throw new RpcException(new Status(StatusCode.Unauthenticated, "A valid bearer token is required."));

        JobRequest? request = null;
        // The jobs out on this stream: one for the CLI, up to its capacity for a worker service.
        var current = new List<QueuedJob>();
        var cancelled = new HashSet<string>();
        var heartbeats = 0;
        try
        {
            await foreach (var message in requestStream.ReadAllAsync(context.CancellationToken))
            {
                if (message.PayloadCase != WorkerMessage.PayloadOneofCase.Heartbeat || heartbeats++ == 0)
                    log.WriteLine($"worker {message.PayloadCase}: {message}");
                switch (message.PayloadCase)
                {
                    case WorkerMessage.PayloadOneofCase.JobRequest:
                        request = message.JobRequest;
                        if (await AssignAsync(request, responseStream) is { } assigned) current.Add(assigned);
                        // A request for one job that the file does not hold ends the stream.
                        else if (request.JobId.Length > 0) return;
                        break;
                    case WorkerMessage.PayloadOneofCase.Hello when bearer == $"Bearer {tokens.WorkerToken}":
                        // A worker service asks for no job: it is handed any, up to its capacity.
                        request = new JobRequest();
                        while (current.Count < message.Hello.Capacity && await AssignAsync(request, responseStream) is { } next)
                            current.Add(next);
                        if (configuration["reclaim"] is { } scopes)
                            await responseStream.WriteAsync(new ServerMessage { ReclaimStorage = new ReclaimStorage
                            {
                                RequestId = Guid.NewGuid().ToString("N"), Scopes = { scopes.Split(',', StringSplitOptions.TrimEntries) },
                            } });
                        break;
                    case WorkerMessage.PayloadOneofCase.JobEvent when current.Find(q => q.Job.JobId == message.JobEvent.JobId)
                        is { CancelOn: { } kind } running && kind == message.JobEvent.Kind && cancelled.Add(running.Job.JobId):
                        await responseStream.WriteAsync(new ServerMessage { Cancel = new CancelJob { JobId = running.Job.JobId } });
                        break;
                    case WorkerMessage.PayloadOneofCase.JobStatus when current.Find(q => q.Job.JobId == message.JobStatus.JobId)
                        is { } done && message.JobStatus.Status != "Running":
                        var status = message.JobStatus;
                        await responseStream.WriteAsync(new ServerMessage { RunNotice = new RunNotice
                        {
                            RunId = done.Job.JobId, ProjectId = done.Job.ProjectId,
                            Kind = status.Status == "Failed" ? "job-failed" : "job-finished",
                            Title = $"Job {done.Job.JobId} {status.Status}",
                            Message = status.Detail,
                        } });
                        current.Remove(done);
                        // A released (cancelled) job is queued again; one the server cancelled is not.
                        if (status.Status == "Cancelled" && !cancelled.Contains(done.Job.JobId)) jobs.Return(done);
                        // Resident mode: the next matching job follows on the same stream.
                        if (request!.JobId.Length == 0 && await AssignAsync(request, responseStream) is { } following) current.Add(following);
                        break;
                    case WorkerMessage.PayloadOneofCase.FetchReviewEntries:
                        await responseStream.WriteAsync(new ServerMessage { ReviewEntriesReply = new ReviewEntriesReply
                        {
                            RequestId = message.FetchReviewEntries.RequestId,
                            Entries = current.Find(q => q.Job.JobId == message.FetchReviewEntries.JobId)?.ReviewEntries ?? string.Empty,
                        } });
                        break;
                    // No one is here to ask: the job's "approve" answers, and a request for a job not out on this stream gets no reply.
                    case WorkerMessage.PayloadOneofCase.ApprovalRequest when current.Find(q => q.Job.JobId == message.ApprovalRequest.JobId)
                        is { } asking:
                        await responseStream.WriteAsync(new ServerMessage { ApprovalReply = new ApprovalReply
                        {
                            RequestId = message.ApprovalRequest.RequestId, Approved = asking.Approve, AnsweredBy = "the stand-in server",
                        } });
                        break;
                    case WorkerMessage.PayloadOneofCase.ToolReport:
                        await responseStream.WriteAsync(new ServerMessage { ToolReportResult = new ToolReportResult
                        {
                            RequestId = message.ToolReport.RequestId, Message = "The stand-in server recorded the report.",
                        } });
                        break;
                }
            }
        }
        finally
        {
            // The stream ended while jobs were out: they are handed out again on the next request.
            current.ForEach(jobs.Return);
        }
    }

    private async Task<QueuedJob?> AssignAsync(JobRequest request, IServerStreamWriter<ServerMessage> responseStream)
    {
        var next = jobs.Take(request);
        if (next is null)
        {
            log.WriteLine($"No job left for project '{request.ProjectId}'{(request.JobId.Length > 0 ? $" and job {request.JobId}" : "")}.");
            return null;
        }
        await responseStream.WriteAsync(new ServerMessage { Assign = next.Job });
        return next;
    }
}
