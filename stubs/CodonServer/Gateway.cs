// Stand-in for the Codon server, which is not among the parts and is not rebuilt: the worker
// gateway. It hands out the jobs of --jobs FILE to a matching JobRequest, kept in memory, and
// prints every message a worker sends except heartbeats.
using System.Text.Json.Nodes;
using Codon.Worker.Contracts;
using Google.Protobuf;
using Grpc.Core;

namespace Codon.StandIn.Server;

/// <summary>A job of the file and the text fetch_review_entries answers for it.</summary>
public sealed record QueuedJob(AssignJob Job, string ReviewEntries);

/// <summary>The jobs of --jobs FILE in file order; each one is handed out once.</summary>
public sealed class JobQueue(List<QueuedJob> jobs)
{
    /// <summary>
    /// The file is a JSON array of AssignJob in protobuf JSON. An item may also carry
    /// "reviewEntries", a string that is not an AssignJob field and is taken off before parsing.
    /// </summary>
    public static JobQueue Load(string path) => new([.. JsonNode.Parse(File.ReadAllText(path))!.AsArray().Select(node =>
    {
        var item = node!.AsObject();
        item.Remove("reviewEntries", out var entries);
        return new QueuedJob(JsonParser.Default.Parse<AssignJob>(item.ToJsonString()), entries?.GetValue<string>() ?? string.Empty);
    })]);

    public QueuedJob? Take(JobRequest request)
    {
        lock (jobs)
        {
            var index = jobs.FindIndex(q => q.Job.ProjectId == request.ProjectId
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

public sealed class Gateway(JobQueue jobs, ServerTokens tokens, TextWriter log) : WorkerGateway.WorkerGatewayBase
{
    public override async Task Connect(IAsyncStreamReader<WorkerMessage> requestStream,
        IServerStreamWriter<ServerMessage> responseStream, ServerCallContext context)
    {
        var bearer = context.RequestHeaders.GetValue("authorization");
        if (bearer != $"Bearer {tokens.DeviceToken}" && bearer != $"Bearer {tokens.WorkerToken}")
            throw new RpcException(new Status(StatusCode.Unauthenticated, "A valid bearer token is required."));

        JobRequest? request = null;
        QueuedJob? current = null;
        try
        {
            await foreach (var message in requestStream.ReadAllAsync(context.CancellationToken))
            {
                if (message.PayloadCase != WorkerMessage.PayloadOneofCase.Heartbeat)
                    log.WriteLine($"worker {message.PayloadCase}: {message}");
                switch (message.PayloadCase)
                {
                    case WorkerMessage.PayloadOneofCase.JobRequest:
                        request = message.JobRequest;
                        current = await AssignAsync(request, responseStream);
                        // A request for one job that the file does not hold ends the stream.
                        if (current is null && request.JobId.Length > 0) return;
                        break;
                    case WorkerMessage.PayloadOneofCase.JobStatus when current is not null
                        && message.JobStatus.JobId == current.Job.JobId && message.JobStatus.Status != "Running":
                        var status = message.JobStatus;
                        await responseStream.WriteAsync(new ServerMessage { RunNotice = new RunNotice
                        {
                            RunId = current.Job.JobId, ProjectId = current.Job.ProjectId,
                            Kind = status.Status == "Failed" ? "job-failed" : "job-finished",
                            Title = $"Job {current.Job.JobId} {status.Status}",
                            Message = status.Detail,
                        } });
                        // A released (cancelled) job is queued again.
                        if (status.Status == "Cancelled") jobs.Return(current);
                        // Resident mode: the next matching job follows on the same stream.
                        current = request!.JobId.Length == 0 ? await AssignAsync(request, responseStream) : null;
                        break;
                    case WorkerMessage.PayloadOneofCase.FetchReviewEntries:
                        await responseStream.WriteAsync(new ServerMessage { ReviewEntriesReply = new ReviewEntriesReply
                        {
                            RequestId = message.FetchReviewEntries.RequestId, Entries = current?.ReviewEntries ?? string.Empty,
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
            // The stream ended while a job was out: it is handed out again on the next request.
            if (current is not null) jobs.Return(current);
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
