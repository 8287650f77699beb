using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Codon.Agents;
using Codon.Contracts.Delivery;
using Codon.Worker.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WireScopeOutcome = Codon.Worker.Contracts.ReclaimScopeOutcome;

namespace Codon.Worker;

/// <summary>
/// The worker as a service: it dials the gateway with its worker token, announces itself and then
/// heartbeats with its storage figures; each assigned job runs through <see cref="JobRunner"/>, up
/// to <see cref="WorkerOptions.Capacity"/> at a time, and cancels, pings and reclaim requests are
/// answered on the same stream. A lost stream cancels the running jobs (the server requeues them)
/// and the worker dials again; a refused token ends the service.
/// </summary>
public sealed partial class WorkerService(
    IOptions<WorkerOptions> options,
    IAgentRunner agentRunner,
    ResourceLedger ledger,
    StorageInventorySampler sampler,
    ReclaimExecutor reclaimer,
    ILoggerFactory loggers) : BackgroundService
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RedialPause = TimeSpan.FromSeconds(5);

    private readonly ILogger<WorkerService> _logger = loggers.CreateLogger<WorkerService>();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var token = options.Value.Token;
        // The token carries the gateway's URL.
        if (!ConnectToken.TryParse(token, out var parts))
        {
            throw new InvalidOperationException("Worker:Token must be a worker connect token.");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ServeAsync(parts!.GatewayUrl, token!, stoppingToken);
            }
            catch (RpcException refused) when (refused.StatusCode is StatusCode.Unauthenticated or StatusCode.PermissionDenied)
            {
                // A refused token fails the same way on every dial, so the service ends and the host stops.
                throw;
            }
            catch (Exception) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception lost)
            {
                LogStreamLost(lost);
            }

            try
            {
                await Task.Delay(RedialPause, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>One gateway stream, from Hello until the server closes it or it fails.</summary>
    private async Task ServeAsync(string gatewayUrl, string token, CancellationToken stoppingToken)
    {
        using var channel = Grpc.Net.Client.GrpcChannel.ForAddress(gatewayUrl, new Grpc.Net.Client.GrpcChannelOptions
        {
            MaxReceiveMessageSize = 16 * 1024 * 1024,
            MaxSendMessageSize = 16 * 1024 * 1024,
        });
        using var call = new WorkerGateway.WorkerGatewayClient(channel).Connect(
            new Metadata { { "authorization", "Bearer " + token } }, cancellationToken: stoppingToken);
        using var session = new WorkerSession(call);
        await session.SendAsync(new WorkerMessage { Hello = await HelloAsync(stoppingToken) }, stoppingToken);

        using var lifecycle = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        using var slots = new SemaphoreSlim(options.Value.Capacity);
        var running = new ConcurrentDictionary<string, CancellationTokenSource>();
        var work = new List<Task> { HeartbeatLoopAsync(session, lifecycle.Token) };
        try
        {
            while (await session.ReadNextAsync(stoppingToken))
            {
                var message = session.CurrentMessage;
                switch (message.PayloadCase)
                {
                    case ServerMessage.PayloadOneofCase.Assign:
                        var job = message.Assign;
                        var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifecycle.Token);
                        running[job.JobId] = cancel;
                        work.Add(Task.Run(() => RunJobAsync(session, job, slots, running, cancel), CancellationToken.None));
                        break;
                    case ServerMessage.PayloadOneofCase.Cancel:
                        // A cancel for a job this worker is not running is ignored.
                        if (running.TryGetValue(message.Cancel.JobId, out var stop))
                        {
                            await stop.CancelAsync();
                        }

                        break;
                    case ServerMessage.PayloadOneofCase.Ping:
                        await session.SendAsync(new WorkerMessage { Heartbeat = await HeartbeatAsync(stoppingToken) }, stoppingToken);
                        break;
                    case ServerMessage.PayloadOneofCase.ReclaimStorage:
                        // Reclaims run beside the read loop; the reclaimer serializes them itself.
                        work.Add(Task.Run(() => ReclaimAsync(session, message.ReclaimStorage, lifecycle.Token), CancellationToken.None));
                        break;
                    case ServerMessage.PayloadOneofCase.ToolReportResult:
                        session.Complete(message.ToolReportResult.RequestId, message.ToolReportResult.Message);
                        break;
                    case ServerMessage.PayloadOneofCase.ReviewEntriesReply:
                        session.Complete(message.ReviewEntriesReply.RequestId, message.ReviewEntriesReply.Entries);
                        break;
                    case ServerMessage.PayloadOneofCase.ApprovalReply:
                        session.CompleteApproval(message.ApprovalReply.RequestId, message.ApprovalReply.Approved,
                            message.ApprovalReply.AnsweredBy);
                        break;
                }
            }
        }
        finally
        {
            // Heartbeat, jobs and reclaims stop with the stream they report on.
            await lifecycle.CancelAsync();
            await Task.WhenAll(work);
        }
    }

    private async Task RunJobAsync(
        WorkerSession session, AssignJob job, SemaphoreSlim slots,
        ConcurrentDictionary<string, CancellationTokenSource> running, CancellationTokenSource cancel)
    {
        try
        {
            await slots.WaitAsync(cancel.Token);
            try
            {
                var reporter = new JobReporter(job.JobId, (message, token) => SendSafeAsync(session, message, token),
                    job.Variables.Where(variable => variable.Masked).Select(variable => variable.Value).ToList(),
                    session.RequestAsync);
                // A native job's reach beyond its workspace is put to the people watching it.
                var hostAccess = HostAccess.Asking(async (action, token) =>
                {
                    var requestId = Guid.NewGuid().ToString("N");
                    var question = new WorkerMessage { ApprovalRequest = new ApprovalRequest
                    {
                        JobId = job.JobId, RequestId = requestId, Kind = "host", Description = reporter.Scrub(action),
                    } };
                    return (await session.RequestApprovalAsync(question, requestId, token)).Approved;
                });
                var runner = new JobRunner(options, agentRunner, loggers.CreateLogger<JobRunner>(), hostAccess, ledger);
                await runner.RunAsync(job, reporter, cancel.Token);
            }
            finally
            {
                slots.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled while waiting for a free slot: the job never started.
        }
        finally
        {
            // The source is left to the stream's end, so a cancel racing the job's end never meets it disposed.
            running.TryRemove(job.JobId, out _);
        }
    }

    private async Task ReclaimAsync(WorkerSession session, ReclaimStorage request, CancellationToken cancellationToken)
    {
        try
        {
            var result = await reclaimer.ExecuteAsync(request.Scopes, cancellationToken);
            var report = new ReportStorageReclaim
            {
                RequestId = request.RequestId, BytesReclaimed = result.BytesReclaimed, Message = result.Message,
            };
            report.Scopes.Add(result.Scopes.Select(scope => new WireScopeOutcome
            {
                Scope = scope.Scope, Status = scope.Status, BytesReclaimed = scope.BytesReclaimed, Detail = scope.Detail,
            }));
            await SendSafeAsync(session, new WorkerMessage { ReclaimResult = report }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Docker is offered when its daemon answers, native when the worker is configured for it; the
    /// container features (desktop, browser) need Docker.
    /// </summary>
    private async Task<Hello> HelloAsync(CancellationToken cancellationToken)
    {
        var docker = await Sandbox.DockerAvailableAsync(cancellationToken);
        var hello = new Hello
        {
            Name = options.Value.Name,
            Capacity = options.Value.Capacity,
            Platform = RuntimeInformation.RuntimeIdentifier,
            ContainerFeatures = docker,
        };
        if (docker) hello.Backends.Add("docker");
        if (options.Value.ExecutionMode == ExecutionMode.Native) hello.Backends.Add("native");
        return hello;
    }

    /// <summary>The first heartbeat goes out at once, so the server has the figures from the start.</summary>
    private async Task HeartbeatLoopAsync(WorkerSession session, CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(HeartbeatInterval);
            do
            {
                await session.SendAsync(new WorkerMessage { Heartbeat = await HeartbeatAsync(cancellationToken) }, cancellationToken);
            }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (Exception exception) when (exception is OperationCanceledException or RpcException or InvalidOperationException)
        {
            // The read loop owns stream failures; the heartbeat just stops with it.
        }
    }

    /// <summary>Free and total bytes where Docker keeps its data and where the workspaces live, and the storage categories.</summary>
    private async Task<Heartbeat> HeartbeatAsync(CancellationToken cancellationToken)
    {
        var heartbeat = new Heartbeat();
        if (await Sandbox.DockerRootAsync(cancellationToken) is { } root && Directory.Exists(root))
        {
            var disk = new DriveInfo(root);
            heartbeat.DockerFreeBytes = disk.AvailableFreeSpace;
            heartbeat.DockerTotalBytes = disk.TotalSize;
        }

        var workspaces = Directory.CreateDirectory(options.Value.WorkspaceRoot).FullName;
        var workspaceDisk = new DriveInfo(workspaces);
        heartbeat.WorkspaceFreeBytes = workspaceDisk.AvailableFreeSpace;
        heartbeat.WorkspaceTotalBytes = workspaceDisk.TotalSize;
        heartbeat.Storage.Add((await sampler.SampleAsync(cancellationToken))
            .Select(entry => new StorageCategory { Name = entry.Name, Bytes = entry.Bytes }));
        return heartbeat;
    }

    private static async Task SendSafeAsync(WorkerSession session, WorkerMessage message, CancellationToken cancellationToken)
    {
        try
        {
            await session.SendAsync(message, cancellationToken);
        }
        catch (Exception exception) when (exception is OperationCanceledException or RpcException or InvalidOperationException)
        {
            // The stream is unusable; the read loop notices and dials again.
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The gateway stream was lost; dialing again.")]
    private partial void LogStreamLost(Exception exception);
}
