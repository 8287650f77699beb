using Codon.Agents;
using Codon.Application.Agents;
using Codon.Application.Instance;
using Codon.Application.Providers;
using Codon.Application.Storage;
using Codon.Worker;
using Codon.Worker.Contracts;
using GitHub.Copilot;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WorkerNames = Codon.Worker.Contracts.WorkerGateway;

namespace Codon.Cli;

/// <summary>
///     codon run — serve the authenticated user's project natively, on this machine.
///     The runtime stays connected to the gateway and executes, here and in the project's
///     own checkout, every job the server assigns for the project.
/// </summary>
internal static class RunCommand
{
    /// <summary>
    ///     How long the runtime waits for the server to offer it a job. The server offers a
    ///     queued job the moment the connection opens, within moments; silence past this
    ///     means the platform is down or the project's runtimes are stuck, and the operator
    ///     deserves a clear error rather than a hung terminal.
    /// </summary>
    private static readonly TimeSpan AssignmentTimeout = TimeSpan.FromMinutes(2);

    /// <summary>How often the runtime reports liveness while a job runs.</summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    ///     Bounds for the git probes that guard `codon run` against a stale path. All
    ///     are local, so anything past this means a hung filesystem or credential
    ///     helper: the runtime must fail or release rather than block forever.
    /// </summary>
    private static readonly TimeSpan GitTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    ///     The first pause before redialing the gateway; it doubles while attempts keep failing.
    /// </summary>
    private static readonly TimeSpan ReconnectBase = TimeSpan.FromSeconds(1);

    /// <summary>The longest pause between reconnect attempts.</summary>
    private static readonly TimeSpan ReconnectMax = TimeSpan.FromSeconds(30);

    /// <summary>
    ///     How long a deliberate second runtime keeps a token for itself. Only the newest
    ///     connection is served, so a stray run in another checkout would otherwise take
    ///     the live runtime's work; a loser stops once its failures have stayed continuous
    ///     for this long. Crash recovery is unaffected: a dead socket frees the token
    ///     instantly, so this window only runs against a live holder.
    /// </summary>
    private static readonly TimeSpan AlreadyExistsGrace = TimeSpan.FromMinutes(2);

    private static string WorkerName => "codon-cli (" + Environment.MachineName + ")";

    public static async Task<int> ExecuteAsync(string[] args, CancellationToken cancellationToken)
    {
        // Only the project is trimmed. The other values are used as given.
        var options = ParseOptions(args);
        options = options with { Project = options.Project?.Trim() };

        if (string.IsNullOrWhiteSpace(options.Project))
        {
            throw new UsageException("codon run requires --project <projectId>");
        }

        if (string.IsNullOrWhiteSpace(options.Path))
        {
            throw new UsageException("codon run requires --path <checkout>");
        }

        // A malformed job id is rejected before any login, git or network work.
        if (!string.IsNullOrWhiteSpace(options.Job) && !Guid.TryParse(options.Job, out _))
        {
            throw new UsageException($"invalid --job id '{options.Job}'");
        }

        var config = AuthStore.Load();
        if (config is null)
        {
            await Console.Error.WriteLineAsync("Not logged in. Run 'codon auth login <token>' to log in.");
            return 1;
        }

        // A relative --path resolves against the current directory.
        var checkout = Path.GetFullPath(options.Path);
        if (!Directory.Exists(checkout))
        {
            await Console.Error.WriteLineAsync($"--path '{checkout}' does not exist or is not a directory.");
            return 1;
        }

        string checkoutRoot;
        try
        {
            var probe = await ProcessRunner.RunAsync("git",
                new[] { "-C", checkout, "rev-parse", "--show-toplevel" },
                cancellationToken, GitTimeout);
            if (!probe.Ok || string.IsNullOrWhiteSpace(probe.Output))
            {
                await Console.Error.WriteLineAsync(
                    $"--path '{checkout}' is not a git repository. Point --path at a git checkout of the project.");
                return 1;
            }

            // The top level of the repository is used from here on, so a --path inside a
            // subdirectory serves the whole checkout.
            checkoutRoot = probe.Output.Split('\n')[0].Trim();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await Console.Error.WriteLineAsync($"Could not run git to validate --path '{checkout}': {ex.Message}");
            return 1;
        }

        // The clean-checkout check runs first. A dirty checkout stops before the consent prompt is
        // shown.
        if (!await ConfirmCleanCheckoutAsync(checkoutRoot, cancellationToken) ||
            !await ConfirmHostAccessAsync(options.Yes, cancellationToken))
        {
            return 1;
        }

        var parts = Program.TokenParts(config.Token);
        var endpoint = Program.ResolveServer(options.Server, parts?.ServerUrl, config.Server);

        using var auth = new DeviceAuthClient();
        var verification = await auth.VerifyAsync(endpoint, config.Token, cancellationToken);
        // Statuses other than Invalid and Unreachable continue to the gateway.
        switch (verification.Status)
        {
            case VerifyStatus.Invalid:
                await Console.Error.WriteLineAsync(
                    $"Your token for {Program.Display(endpoint)} is invalid or revoked. Run 'codon auth logout' and log in again.");
                return 1;
            case VerifyStatus.Unreachable:
                await Console.Error.WriteLineAsync($"Could not reach {Program.Display(endpoint)}: {verification.Detail}");
                return 1;
        }

        var explicitGateway = Program.ExplicitGatewayEndpoint(options.Gateway);
        var storedGateway = Program.StoredGateway(config, endpoint);
        var gatewayEndpoint = Program.ResolveGateway(endpoint, explicitGateway, parts?.GatewayUrl, storedGateway);
        var connection = await Program.ResolveConnectionAsync(
            auth,
            endpoint,
            config.Token,
            gatewayEndpoint,
            explicitGateway,
            explicitGateway is null ? parts?.GatewayUrl ?? storedGateway : Program.Display(explicitGateway),
            cancellationToken);
        // The resolved gateway may differ from the candidate, and it is the one that is persisted
        // and dialed.
        gatewayEndpoint = connection.Gateway;
        Program.PersistConnection(connection, config.Token, config.Server, config.Gateway);
        // Plain-http gRPC needs unencrypted HTTP/2 enabled. It is set before OpenSessionAsync
        // creates any channel.
        if (gatewayEndpoint.Scheme == Uri.UriSchemeHttp)
        {
            AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);
        }

        // Without --job the runtime serves until stopped. With --job it runs that one job and
        // exits.
        return string.IsNullOrWhiteSpace(options.Job)
            ? await ServeAsync(options, endpoint, gatewayEndpoint, checkoutRoot, config.Token, cancellationToken)
            : await RunRequestedJobAsync(options, gatewayEndpoint, checkoutRoot, config.Token, cancellationToken);
    }

    /// <summary>
    ///     The product: connect to the gateway as a native worker for the project, hold the
    ///     connection, and execute each assignment here with the agent rooted at the
    ///     checkout — until interrupted. After a job the runtime asks for the next one; a
    ///     dropped connection is redialed with backoff, so a deploy on the project server
    ///     never kills the runtime. Exit 130 marks a deliberate interrupt so callers can
    ///     tell it from a failure.
    ///     Questions for the operator may arrive while no job is active, so a watcher
    ///     shows them and takes the answers.
    /// </summary>
    private static async Task<int> ServeAsync(
        RunOptions options,
        Uri server,
        Uri gatewayEndpoint,
        string checkoutRoot,
        string token,
        CancellationToken cancellationToken)
    {
        Console.WriteLine($"Serving jobs for project {options.Project} natively in {checkoutRoot}.");
        Console.WriteLine(
            "The runtime stays connected and runs each job the server assigns for the project; press Ctrl+C to stop it.");

        using var client = new AssistantClient(server, token);
        using var runtime = new CancellationTokenSource();
        await using var watcher = new AssistantQuestionWatcher(client, server, token,
            options.Project);
        var interrupted = 0;
        ConsoleCancelEventHandler onCancel = (_, eventArgs) =>
        {
            // This keeps the process alive, so the serve loop can unwind, report the job and
            // return 130 instead of being killed.
            eventArgs.Cancel = true;
            // The first Ctrl+C only dismisses an open watcher prompt. A second Ctrl+C, or a first
            // one with no prompt open, stops the runtime.
            if (Interlocked.Increment(ref interrupted) == 1 && watcher.CancelPendingPrompt())
            {
                return;
            }

            runtime.Cancel();
        };
        Console.CancelKeyPress += onCancel;
        try
        {
            // The outer token is only checked here. A cancellation that arrived before the handler
            // was attached still stops the runtime before anything connects.
            if (cancellationToken.IsCancellationRequested)
            {
                runtime.Cancel();
            }

            watcher.Start(runtime.Token);
            return await ServeLoopAsync(options, gatewayEndpoint, checkoutRoot, token, watcher, runtime);
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
        }
    }

    private static async Task<int> ServeLoopAsync(
        RunOptions options,
        Uri gatewayEndpoint,
        string checkoutRoot,
        string token,
        AssistantQuestionWatcher watcher,
        CancellationTokenSource runtime)
    {
        var noticeAlert = new RunNoticeAlert();
        var backoff = ReconnectBase;
        var announcedGateway = false;
        // Continuous failure time, measured from the first "already connected"
        // rejection; null whenever the gateway is reachable or rejects for any
        // other reason.
        DateTime? alreadyExistsSince = null;
        while (!runtime.IsCancellationRequested)
        {
            var attempt = await ConnectAndServeAsync(
                options,
                gatewayEndpoint,
                checkoutRoot,
                token,
                noticeAlert,
                watcher,
                runtime.Token);

            if (attempt.ExitCode is { } exitCode)
            {
                return exitCode;
            }

            if (runtime.IsCancellationRequested)
            {
                return 130; // the serve context was cancelled: a deliberate stop
            }

            if (attempt.AlreadyExists)
            {
                // The worker lifecycle stream is single-flight per token. A brief
                // reconnect race must not kill the surviving stream holder, but a
                // stray --path run in another checkout is a deliberate second
                // runtime and gets a clear stop once the holder has stayed up
                // through the whole grace window without a moment's gap.
                var since = alreadyExistsSince ?? DateTime.UtcNow;
                // The grace window runs from the first rejection in an unbroken series. With waits
                // of 2, 4, 8, 16 and then 30 s, the waits add up to 120 s after seven of them, so
                // about the eighth rejection ends the runtime with exit 1.
                if (DateTime.UtcNow - since >= AlreadyExistsGrace)
                {
                    await Console.Error.WriteLineAsync($"The gateway rejected the connection: {attempt.Failure}");
                    return 1;
                }

                // since is kept only across consecutive AlreadyExists rejections. Any other
                // outcome clears it on the else branch.
                alreadyExistsSince = since;
                backoff = NextBackoff(backoff);
                await Console.Error.WriteLineAsync(
                    $"The gateway still reports a worker for this token; retrying in {backoff.TotalSeconds:0}s.");
            }
            else
            {
                alreadyExistsSince = null;
                // A connection that was up and then dropped redials after the base 1 s. Only
                // consecutive failures to connect grow the pause.
                backoff = attempt.Connected ? ReconnectBase : NextBackoff(backoff);
                if (attempt.Connected)
                {
                    await Console.Error.WriteLineAsync(
                        $"Lost the connection to the gateway; reconnecting in {backoff.TotalSeconds:0}s.");
                }
                else
                {
                    await Console.Error.WriteLineAsync(
                        $"Could not reach the gateway: {attempt.Failure}; retrying in {backoff.TotalSeconds:0}s.");
                    // The gRPC-port hint is printed once per runtime, not on every retry.
                    if (!announcedGateway)
                    {
                        ReportGatewayHint(gatewayEndpoint);
                        announcedGateway = true;
                    }
                }
            }

            try
            {
                await Task.Delay(backoff, runtime.Token);
            }
            catch (OperationCanceledException)
            {
                return 130;
            }
        }

        return 130;
    }

    /// <summary>
    ///     One connection's service loop: announce the worker, then execute every
    ///     assignment until the stream ends or fails, one job at a time.
    /// </summary>
    private static async Task<ServeAttempt> ConnectAndServeAsync(
        RunOptions options,
        Uri gatewayEndpoint,
        string checkoutRoot,
        string token,
        RunNoticeAlert noticeAlert,
        AssistantQuestionWatcher watcher,
        CancellationToken cancellationToken)
    {
        var opened = await OpenSessionAsync(
            options, gatewayEndpoint, checkoutRoot, token, cancellationToken);
        if (opened.Session is not { } session)
        {
            // When Session is null, Exception is always set, since OpenSessionAsync returns (null,
            // ex) only from its catch.
            return opened.Exception is Grpc.Core.RpcException failure
                ? ClassifyRejection(failure, connectionLost: false)
                : new ServeAttempt(null, Connected: false, Failure: opened.Exception!.Message);
        }

        using (session)
        {
            var gateway = session.Gateway;
            Console.WriteLine(
                $"Connected to the gateway at {Program.Display(gatewayEndpoint)}; waiting for jobs.");
            // Cancelling this token stops the heartbeat without touching the caller's token.
            using var lifecycle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Keeps the connection alive while a job runs.
            var heartbeat = RunHeartbeatAsync(gateway.SendAsync, lifecycle.Token);
            try
            {
                while (true)
                {
                    bool ok;
                    try
                    {
                        ok = await gateway.ReadNextAsync(lifecycle.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // A deliberate stop ends the runtime; any other cancellation redials.
                        return cancellationToken.IsCancellationRequested
                            ? new ServeAttempt(130, Connected: true, Failure: null)
                            : new ServeAttempt(null, Connected: true, Failure: null);
                    }
                    catch (Grpc.Core.RpcException rejection)
                    {
                        return ClassifyRejection(rejection, connectionLost: true);
                    }

                    if (!ok)
                    {
                        return new ServeAttempt(null, Connected: true, Failure: null); // the server closed the stream
                    }

                    var message = gateway.CurrentMessage;
                    // Assignments are handled here. Every other payload goes to the idle router.
                    if (message.PayloadCase != ServerMessage.PayloadOneofCase.Assign)
                    {
                        await HandleIdleMessageAsync(gateway, message, noticeAlert, cancellationToken);
                        continue;
                    }

                    // While a job runs, its listener is the only reader of the stream. This loop
                    // reads again only after ExecuteJobAsync returns.
                    var result = await ExecuteJobAsync(
                        gateway, message.Assign, checkoutRoot, options, resident: true, noticeAlert, cancellationToken);
                    if (result.ExitCode is { } runtimeExit)
                    {
                        return new ServeAttempt(runtimeExit, Connected: true, Failure: null); // the job ended the runtime
                    }

                    if (result.Lost)
                    {
                        // The stream dropped mid-job, so the connection is abandoned and the
                        // worker is announced again on a fresh one.
                        return new ServeAttempt(null, Connected: true, Failure: null); // redial; announce again
                    }

                    // The job is closed. Offer the next queued job on the same connection:
                    // the server re-assigns the moment the stream asks, so the runtime
                    // keeps the checkout hot across a project's queue instead of cold-
                    // starting per job.
                    watcher.RedisplayPending();
                }
            }
            finally
            {
                // The heartbeat is stopped and awaited before the session is disposed, so no
                // heartbeat send is in flight on a disposed stream.
                await lifecycle.CancelAsync();
                await heartbeat;
            }
        }
    }

    /// <summary>
    ///     Routes ServerMessages that can arrive while the runtime is idle (no job
    ///     executing): tool report results, review entries, approval replies and
    ///     run notices.
    /// </summary>
    internal static async Task HandleIdleMessageAsync(
        IWorkerGateway gateway, ServerMessage message, RunNoticeAlert noticeAlert, CancellationToken cancellationToken)
    {
        // Payloads not listed here are ignored while idle. Assign is handled by the caller before
        // this is reached.
        switch (message.PayloadCase)
        {
            case ServerMessage.PayloadOneofCase.ToolReportResult:
                gateway.Complete(message.ToolReportResult.RequestId, message.ToolReportResult.Message);
                break;
            case ServerMessage.PayloadOneofCase.ReviewEntriesReply:
                gateway.Complete(message.ReviewEntriesReply.RequestId, message.ReviewEntriesReply.Entries);
                break;
            case ServerMessage.PayloadOneofCase.ApprovalReply:
                gateway.CompleteApproval(message.ApprovalReply.RequestId, message.ApprovalReply.Approved,
                    message.ApprovalReply.AnsweredBy);
                break;
            case ServerMessage.PayloadOneofCase.RunNotice:
                await noticeAlert.ShowAsync(message.RunNotice, cancellationToken);
                break;
        }
    }

    /// <summary>
    ///     codon run --job &lt;id&gt;: request that one job, run it, then release. Succeeded,
    ///     NoChanges and NeedsReview count as success; every other outcome is a failure.
    /// </summary>
    private static async Task<int> RunRequestedJobAsync(
        RunOptions options,
        Uri gatewayEndpoint,
        string checkoutRoot,
        string token,
        CancellationToken cancellationToken)
    {
        var opened = await OpenSessionAsync(
            options, gatewayEndpoint, checkoutRoot, token, cancellationToken);
        if (opened.Session is not { } session)
        {
            var rejection = opened.Exception as Grpc.Core.RpcException;
            if (rejection is not null)
            {
                // Unknown, Internal and Unavailable are reported with the gRPC-port hint. Any
                // other status is the server's own refusal.
                if (IsTransportFailure(rejection))
                {
                    ReportGatewayFailure(gatewayEndpoint, rejection);
                }
                else
                {
                    await Console.Error.WriteLineAsync($"The server rejected the job request: {rejection.Status.Detail}");
                }
            }
            else
            {
                await Console.Error.WriteLineAsync(
                    $"Could not connect to the worker gateway at {Program.Display(gatewayEndpoint)}: {opened.Exception!.Message}");
            }

            return 1;
        }

        using (session)
        {
            var gateway = session.Gateway;
            var noticeAlert = new RunNoticeAlert();
            using var lifecycle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var heartbeat = RunHeartbeatAsync(gateway.SendAsync, lifecycle.Token);

            try
            {
                AssignJob? assignment = null;
                try
                {
                    using var bounded = CancellationTokenSource.CreateLinkedTokenSource(lifecycle.Token);
                    // This bounds only the wait for an offer. The job itself runs on lifecycle
                    // tokens without this limit.
                    bounded.CancelAfter(AssignmentTimeout);
                    // Messages that arrive before the assignment, such as notices, are skipped
                    // unread.
                    while (await gateway.ReadNextAsync(bounded.Token))
                    {
                        var offer = gateway.CurrentMessage;
                        if (offer.PayloadCase == ServerMessage.PayloadOneofCase.Assign)
                        {
                            assignment = offer.Assign;
                            break;
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    await Console.Error.WriteLineAsync("Timed out waiting for the server to assign a job.");
                    return 1;
                }
                catch (Grpc.Core.RpcException rejection) when (IsTransportFailure(rejection))
                {
                    ReportGatewayFailure(gatewayEndpoint, rejection);
                    return 1;
                }
                catch (Grpc.Core.RpcException rejection)
                {
                    await Console.Error.WriteLineAsync($"The server rejected the job request: {rejection.Status.Detail}");
                    return 1;
                }

                if (assignment is null)
                {
                    await Console.Error.WriteLineAsync("The server closed the stream without assigning a job.");
                    return 1;
                }

                var execution = await ExecuteJobAsync(
                    gateway, assignment, checkoutRoot, options, resident: false, noticeAlert, cancellationToken);
                // With resident false, every path of ExecuteJobAsync returns a code. A missing
                // code counts as failure.
                var exitCode = execution.ExitCode ?? 1;
                // Only the request side is closed. The session's disposal follows when the using
                // block ends.
                await SafeCompleteAsync(session.Call);
                return exitCode;
            }
            finally
            {
                await lifecycle.CancelAsync();
                await heartbeat;
            }
        }
    }

    /// <summary>
    ///     Maps a gateway rejection to the serve loop's next step: a token already held by
    ///     another runtime is retried within the grace window, a refused credential ends the
    ///     runtime, and anything else is redialed.
    /// </summary>
    internal static ServeAttempt ClassifyRejection(Grpc.Core.RpcException rejection, bool connectionLost)
    {
        switch (rejection.StatusCode)
        {
            case Grpc.Core.StatusCode.AlreadyExists:
                return new ServeAttempt(null, Connected: false, Failure: rejection.Status.Detail, AlreadyExists: true);
            // A refused credential would fail identically on every retry, so it ends the runtime
            // rather than redialing.
            case Grpc.Core.StatusCode.PermissionDenied:
            case Grpc.Core.StatusCode.Unauthenticated:
                Console.Error.WriteLine($"The gateway rejected the connection: {rejection.Status.Detail}");
                return new ServeAttempt(1, Connected: false, Failure: null);
            default:
                // An established stream that fails for any other status counts as a lost
                // connection, so the next dial starts from the base pause.
                return connectionLost
                    ? new ServeAttempt(null, Connected: true, Failure: null)
                    : new ServeAttempt(null, Connected: false, Failure: rejection.Status.Detail);
        }
    }

    private sealed class GatewaySession(
        WorkerSession gateway,
        Grpc.Core.AsyncDuplexStreamingCall<WorkerMessage, ServerMessage> call,
        Grpc.Net.Client.GrpcChannel channel) : IDisposable
    {
        public WorkerSession Gateway => gateway;
        public Grpc.Core.AsyncDuplexStreamingCall<WorkerMessage, ServerMessage> Call => call;

        public void Dispose()
        {
            gateway.Dispose();
            call.Dispose();
            channel.Dispose();
        }
    }

    /// <summary>
    /// A non-null ExitCode ends the serve loop with that code. Connected true resets the backoff.
    /// AlreadyExists starts or extends the grace window.
    /// </summary>
    internal sealed record ServeAttempt(int? ExitCode, bool Connected, string? Failure, bool AlreadyExists = false);

    /// <summary>
    ///     Opens the gateway stream and announces the worker and its job request. A failure
    ///     is returned rather than thrown, so the caller can carry it to the operator.
    /// </summary>
    private static async Task<(GatewaySession? Session, Exception? Exception)> OpenSessionAsync(
        RunOptions options,
        Uri gatewayEndpoint,
        string checkoutRoot,
        string token,
        CancellationToken cancellationToken)
    {
        // 16 * 1024 * 1024 is 16,777,216 bytes in each direction. This raises the receive limit
        // above the library's 4 MB default.
        var channel = Grpc.Net.Client.GrpcChannel.ForAddress(gatewayEndpoint, new Grpc.Net.Client.GrpcChannelOptions
        {
            MaxReceiveMessageSize = 16 * 1024 * 1024,
            MaxSendMessageSize = 16 * 1024 * 1024
        });
        var grpcClient = new WorkerNames.WorkerGatewayClient(channel);
        var headers = new Grpc.Core.Metadata { { "authorization", "Bearer " + token } };
        // Ownership of the call moves to the session, or it is closed here on a failed open.
        var call = grpcClient.Connect(headers);
        var gateway = new WorkerSession(call);
        try
        {
            // Hello must precede JobRequest. Capacity 1 matches the loop, which runs one job at a
            // time.
            await gateway.SendAsync(new WorkerMessage
            {
                Hello = new Hello { Name = WorkerName, Capacity = 1, Labels = { "cli", "native" } }
            }, cancellationToken);
            await gateway.SendAsync(new WorkerMessage
            {
                JobRequest = new JobRequest
                {
                    ProjectId = options.Project!,
                    JobId = string.IsNullOrWhiteSpace(options.Job) ? string.Empty : options.Job,
                    CheckoutPath = checkoutRoot
                }
            }, cancellationToken);
            return (new GatewaySession(gateway, call, channel), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            gateway.Dispose();
            call.Dispose();
            channel.Dispose();
            return (null, ex);
        }
    }

    /// <summary>
    ///     Runs one assigned job in the checkout: forwards its telemetry to the
    ///     terminal and back to the server, listens for cancellation, and reports the
    ///     terminal status. `resident` selects the per-job exit semantics: a resident
    ///     runtime returns a null exit code on completion or a failed status
    ///     so it keeps serving the next queued job, while a bounded job request
    ///     returns the job's own exit code. A null exit code with Lost means the
    ///     gateway stream dropped mid-job.
    ///     An assignment that does not match the request or the checkout's remote is
    ///     released and ends the runtime with exit 1 in both modes.
    /// </summary>
    private static async Task<(int? ExitCode, bool Lost)> ExecuteJobAsync(
        WorkerSession gateway,
        AssignJob assignment,
        string checkoutRoot,
        RunOptions options,
        bool resident,
        RunNoticeAlert noticeAlert,
        CancellationToken cancellationToken)
    {
        // The project id must match exactly. A requested job id is compared as a parsed Guid, so
        // differences in case or hyphenation still match.
        if (!MatchesRequest(assignment, options))
        {
            var expectation = $"Server assigned job {assignment.JobId} (project {assignment.ProjectId}), which does not match the request.";
            await ReleaseAssignmentAsync(gateway, assignment.JobId, expectation);
            await Console.Error.WriteLineAsync(expectation);
            await Console.Error.WriteLineAsync(resident
                ? "The job was released back to the server queue; stopping the local runtime."
                : "The job was released back to the server queue. Run again to request the intended job.");
            return (1, false);
        }

        // The assignment is stamped before JobRunner sees it, so the run happens in this checkout
        // rather than in a workspace of its own.
        assignment.ExecutionMode = "native";
        assignment.LocalCheckoutPath = checkoutRoot;

        // A null result means no mismatch was found, or the remote could not be determined. In
        // both cases the job runs.
        if (await FindRemoteMismatchAsync(assignment, checkoutRoot, cancellationToken) is { } mismatch)
        {
            // Checked before anything runs, so nothing happens in the wrong repository.
            await ReleaseAssignmentAsync(gateway, assignment.JobId, mismatch);
            await Console.Error.WriteLineAsync(mismatch);
            await Console.Error.WriteLineAsync(resident
                ? "The job was released back to the server queue; stopping the local runtime. Point --path at a checkout of the project repository."
                : "The job was released back to the server queue. Run again with --path pointing at a checkout of the project repository.");
            return (1, false);
        }

        await Console.Out.WriteLineAsync(
            $"Running job {assignment.JobId} ({assignment.WorkItemTitle}) natively in {checkoutRoot}.");

        using var runCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var terminalStatus = string.Empty;
        var terminalDetail = string.Empty;

        // The last JobStatus the run forwards becomes the reported outcome. Only log and terminal
        // events are echoed to the console.
        Task ForwardAsync(WorkerMessage message, CancellationToken sendToken)
        {
            if (message.PayloadCase == WorkerMessage.PayloadOneofCase.JobStatus)
            {
                terminalStatus = message.JobStatus.Status;
                terminalDetail = message.JobStatus.Detail;
                Console.WriteLine($"[{message.JobStatus.Status}] {message.JobStatus.Detail}");
            }
            else if (message.PayloadCase == WorkerMessage.PayloadOneofCase.JobEvent &&
                     message.JobEvent.Kind is "log" or "terminal")
            {
                Console.WriteLine(message.JobEvent.Text);
            }

            // Send failures are swallowed so the job keeps going. The listener detects the loss
            // and cancels the run.
            return SendSafeAsync(gateway, message, sendToken);
        }

        // Report the stream loss through the same flag that already drives the
        // failed-job exit (Lost), so the resident runtime redials rather than ending.
        var listener = ListenForJobAsync(gateway, assignment.JobId, noticeAlert, runCancellation,
            onStreamLost: () => runCancellation.CancelAsync());

        var worker = new WorkerOptions
        {
            Name = WorkerName,
            Capacity = 1,
            ExecutionMode = ExecutionMode.Native
        };

        // MCP servers: configured with `codon mcp`. Whether an invocation is confirmed is
        // independent of trust: untrusted servers ask one by one (first answer wins, on the terminal
        // and every web surface), trusted ones run unprompted, --yes confirms all.
        var (mcpServers, secretValues, trustedMcpServers, mcpLoadWarning) = LoadMcpServers();

        var copilotOptions = Options.Create(new CopilotAgentOptions
        {
            BaseDirectory = worker.CopilotHome
        });
        await using var copilot = new CopilotClientHost(copilotOptions, NullLogger<CopilotClientHost>.Instance);
        // One gate for all confirmations of this job, so host and MCP prompts never overlap on the
        // terminal.
        var confirmGate = new SemaphoreSlim(1, 1);
        // Masked variable values and every MCP server env value are scrubbed from the text this
        // job reports.
        var revealedSecrets = assignment.Variables.Where(variable => variable.Masked).Select(variable => variable.Value).ToList();
        revealedSecrets.AddRange(secretValues);
        var reporter = new JobReporter(
            assignment.JobId,
            ForwardAsync,
            revealedSecrets,
            gateway.RequestAsync);
        // Each confirmation question comes to this terminal and to the web UI; the first
        // answer wins.
        var approvals = new ApprovalChannel(gateway, assignment.JobId, reporter.Scrub);
        var runner = new CopilotAgentRunner(
            copilot,
            new EnvironmentInstanceSettingsAccessor(copilotOptions,
                Options.Create(new StorageOptions()),
                Options.Create(new RepositoryOptions())),
            mcpServers,
            (mcp, token) => ConfirmMcpToolAsync(confirmGate, mcp, trustedMcpServers,
                options.Yes, approvals, token));
        var jobRunner = new JobRunner(Options.Create(worker), runner, NullLogger<JobRunner>.Instance,
            HostAccess.Asking((action, token) => ConfirmActionAsync(confirmGate, "host", action, null, approvals, token)),
            new ResourceLedger());

        if (mcpLoadWarning is not null)
        {
            await Console.Error.WriteLineAsync(mcpLoadWarning);
            await reporter.EventAsync("warning", mcpLoadWarning, runCancellation.Token);
        }

        // The run ends by itself or through runCancellation, which the listener triggers on a
        // server cancel or a lost stream.
        await jobRunner.RunAsync(assignment, reporter, runCancellation.Token);
        // The listener is stopped before it is awaited. Otherwise the await would block until the
        // next server message. A listener stopped this way reports false, so lost is true only
        // when the stream dropped first.
        await runCancellation.CancelAsync();

        var lost = await listener;

        // A caller's stop takes precedence over a lost stream and yields 130.
        if (cancellationToken.IsCancellationRequested)
        {
            await Console.Out.WriteLineAsync(
                "Interrupted; the job was reported as cancelled so the server can requeue or resume it.");
            return (130, lost);
        }

        if (lost)
        {
            await Console.Error.WriteLineAsync(resident
                ? "The gateway connection was lost during the job; the job was stopped locally and the server will requeue it for the next connection."
                : "The gateway connection was lost during the job; the job was stopped locally and the server will requeue it.");
            // A resident runtime redials after a loss (null code, Lost true). A bounded request
            // fails with exit 1 instead.
            return (resident ? null : 1, resident);
        }

        // No JobStatus was forwarded at all, so there is no outcome to report.
        if (string.IsNullOrEmpty(terminalStatus))
        {
            await Console.Error.WriteLineAsync("The job ended without a terminal status reaching the server.");
            return (resident ? null : 1, false);
        }

        await Console.Out.WriteLineAsync(string.IsNullOrWhiteSpace(terminalDetail)
            ? $"Job finished: {terminalStatus}."
            : $"Job finished: {terminalStatus} ({terminalDetail}).");
        // A resident runtime stays up whatever the outcome: every outcome was reported
        // to the server. A bounded request ends on the job's own outcome.
        return (resident ? null : terminalStatus switch
        {
            "Succeeded" or "NoChanges" or "NeedsReview" => 0,
            _ => 1
        }, false);
    }

    /// <summary>
    ///     The runtime's MCP configuration, or none: a damaged mcp.json names the file
    ///     and the consequence, and the job runs without MCP servers rather than the
    ///     serve loop dying.
    /// </summary>
    internal static (IDictionary<string, McpServerConfig>? Servers, string[] SecretValues,
        string[] TrustedServerNames, string? LoadWarning) LoadMcpServers(string? configPath = null)
    {
        var store = new McpStore(configPath);
        try
        {
            var entries = store.Load();
            // No configured entries means no MCP servers and no warning.
            if (entries.Count == 0)
            {
                return (null, [], [], null);
            }

            var configured = new Dictionary<string, McpServerConfig>();
            var secretValues = new List<string>();
            var trustedServers = new List<string>();
            foreach (var entry in entries)
            {
                // Entries with the same key overwrite each other, so the last one wins. All of a
                // server's tools are exposed, and each call still passes through
                // ConfirmMcpToolAsync.
                configured[entry.Key] = new McpStdioServerConfig
                {
                    Command = entry.Command,
                    Args = [.. entry.Args],
                    Env = new Dictionary<string, string>(entry.Env),
                    Tools = ["*"]
                };
                // Every env value is treated as secret, whether or not it is one.
                secretValues.AddRange(entry.Env.Values);
                if (entry.Trusted)
                {
                    trustedServers.Add(entry.Key);
                }
            }

            return (configured, secretValues.ToArray(), trustedServers.ToArray(), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (null, [], [],
                $"The local MCP configuration at {store.ConfigPath} could not be read: {ex.Message}. The job runs without MCP servers.");
        }
    }

    private static async Task ReleaseAssignmentAsync(WorkerSession gateway, string jobId, string note)
    {
        // An unmet assignment precondition is not execution evidence. Move the job back
        // into Queued through the server's cancellation transition.
        await SendSafeAsync(gateway, new WorkerMessage
        {
            JobEvent = new JobTelemetry { JobId = jobId, Kind = "log", Text = note }
        }, CancellationToken.None);
        await SendSafeAsync(gateway, new WorkerMessage
        {
            JobStatus = new JobStatusUpdate { JobId = jobId, Status = "Cancelled", Detail = note }
        }, CancellationToken.None);
    }

    private static async Task SendSafeAsync(WorkerSession gateway, WorkerMessage message, CancellationToken cancellationToken)
    {
        try
        {
            await gateway.SendAsync(message, cancellationToken);
        }
        catch (Exception ex) when (ex is OperationCanceledException or Grpc.Core.RpcException or InvalidOperationException)
        {
            // The stream is unusable; the top-level assignment wait or lifecycle reconnect owns recovery.
        }
    }

    /// <summary>
    ///     Signals that no further client-to-server messages will be sent, without
    ///     abandoning the stream: ending the response as well could tear down the
    ///     gateway's final acknowledgement and leave the worker registered server-side.
    /// </summary>
    private static async Task SafeCompleteAsync(Grpc.Core.AsyncDuplexStreamingCall<WorkerMessage, ServerMessage> call)
    {
        try
        {
            await call.RequestStream.CompleteAsync();
        }
        catch (Exception ex) when (ex is Grpc.Core.RpcException or InvalidOperationException)
        {
            // The stream already ended; there is nothing left to declare.
        }
    }

    /// <summary>
    /// The pause doubles up to the cap, for example 1 → 2 → 4 → 8 → 16 → 30 s, since 32 s is capped
    /// to 30 s. It never drops below the current value.
    /// </summary>
    private static TimeSpan NextBackoff(TimeSpan current)
    {
        var doubled = current.TotalSeconds * 2;
        return doubled >= ReconnectMax.TotalSeconds
            ? ReconnectMax
            : TimeSpan.FromSeconds(doubled);
    }

    /// <summary>
    ///     Honest preflight for a job that is about to change things on this machine and
    ///     push them to the shared remote: unpushed commits on the current branch are
    ///     disclosed (they are never published: the runner works on a temporary branch
    ///     forked from the remote job branch, and the checkout is returned to its starting
    ///     branch when the job ends), and the checkout must be clean (the job commits
    ///     everything it finds on its own branch, which would smuggle unrelated in-progress
    ///     work into a pushed commit).
    /// </summary>
    private static async Task<bool> ConfirmCleanCheckoutAsync(string checkoutRoot, CancellationToken cancellationToken)
    {
        var branch = await CurrentBranchAsync(checkoutRoot, cancellationToken);
        // Ahead stays null on a detached HEAD, with no upstream, or when git fails, and then no
        // note is printed.
        var ahead = branch is null ? null : await AheadOfUpstreamAsync(checkoutRoot, cancellationToken);
        if (branch is not null && ahead > 0)
        {
            await Console.Out.WriteLineAsync(
                $"Note: your branch '{branch}' has {ahead} unpushed commit(s). They will not be published: the job works on a temporary branch created from the remote job branch, and your branch is restored when it ends.");
        }

        string StatusOut;
        try
        {
            var status = await ProcessRunner.RunAsync("git",
                new[] { "-C", checkoutRoot, "status", "--porcelain" },
                cancellationToken, GitTimeout);
            if (!status.Ok)
            {
                await Console.Error.WriteLineAsync(
                    $"Reading the checkout's status with git failed; refusing to run natively.");
                return false;
            }

            StatusOut = status.Output;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await Console.Error.WriteLineAsync(
                $"Could not run git to check the checkout's status: {ex.Message}");
            return false;
        }

        // Empty porcelain output means nothing is modified, staged or untracked. Any listed entry,
        // including an untracked file, blocks the run.
        if (string.IsNullOrWhiteSpace(StatusOut))
        {
            return true;
        }

        await Console.Error.WriteLineAsync(
            "The checkout has uncommitted changes. A Codon job commits and pushes from this checkout, so that work would be committed to the job's branch and published to the shared remote:");
        await Console.Error.WriteLineAsync(GitStatus.FormatDirtyEntries(StatusOut, 10));
        await Console.Error.WriteLineAsync("Commit or stash your changes before running the job natively.");
        return false;
    }

    private static async Task<string?> CurrentBranchAsync(string checkoutRoot, CancellationToken cancellationToken)
    {
        try
        {
            var probe = await ProcessRunner.RunAsync("git",
                new[] { "-C", checkoutRoot, "symbolic-ref", "--quiet", "--short", "HEAD" },
                cancellationToken, GitTimeout);
            // symbolic-ref --quiet fails on a detached HEAD, which yields null rather than an
            // error.
            return probe.Ok && !string.IsNullOrWhiteSpace(probe.Output) ? probe.Output.Trim() : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    private static async Task<int?> AheadOfUpstreamAsync(string checkoutRoot, CancellationToken cancellationToken)
    {
        try
        {
            var probe = await ProcessRunner.RunAsync("git",
                new[] { "-C", checkoutRoot, "rev-list", "--count", "@{upstream}..HEAD" },
                cancellationToken, GitTimeout);
            // @{upstream} fails when the branch tracks nothing, and any unparsable count also
            // yields null.
            return probe.Ok && int.TryParse(probe.Output.Trim(), out var ahead) ? ahead : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    private static async Task<bool> ConfirmHostAccessAsync(bool assumeYes, CancellationToken cancellationToken)
    {
        // --yes skips the warning as well as the question.
        if (assumeYes)
        {
            return true;
        }

        await Console.Out.WriteLineAsync(
            """

            WARNING: native execution runs the agent directly on this machine.
            - The agent's file tools and shell run with your user's privileges on your real filesystem,
              with no sandbox around them.
            - The agent follows untrusted repository content (READMEs, comments, issue text); treat its
              actions as untrusted, because prompt injection can steer it.
            - The file tools stay inside the checkout by default; anything outside it, any destructive,
              remote, or file-executing command, and every MCP tool call from a server you have not
              trusted (codon mcp trust), is held for approval, one by one. Each held action can be
              answered from this terminal or from the web; the first answer decides. Tool calls from
              trusted servers run without asking; --yes approves every MCP tool call.
            - Each job works on a temporary branch created from the remote job branch and pushes only that;
              when it ends, your checkout returns to the branch you were on. Your unpushed commits on your
              own branch are never published.
            - Project secret variables are not injected into the processes the agent starts.

            """);

        // Redirected input cannot give informed consent, so the run is refused rather than reading
        // a piped answer.
        if (Console.IsInputRedirected)
        {
            await Console.Error.WriteLineAsync(
                "Refusing to run natively without consent. Re-run with --yes to accept host access.");
            return false;
        }

        await Console.Out.WriteAsync("Run this project's jobs natively with host access? [y/N] ");
        var answer = await Console.In.ReadLineAsync(cancellationToken);
        // End of input or any answer not starting with y, in any case, refuses. For example, "Yes"
        // grants and "" refuses.
        if (answer is null || !answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase))
        {
            await Console.Error.WriteLineAsync("Aborted: host access was not granted.");
            return false;
        }

        return true;
    }

    private static string McpToolAction(McpToolConfirmation mcp)
    {
        var action = $"call the MCP tool '{mcp.Tool}' on server '{mcp.Server}'";
        return mcp.ArgumentPreview is null ? action : action + " with arguments " + mcp.ArgumentPreview;
    }

    /// <summary>
    ///     MCP tools from servers the local config marks trusted run without asking;
    ///     every other invocation is held for a decision, one question per connected
    ///     client, first answer wins. --yes approves every invocation.
    /// </summary>
    internal static async Task<bool> ConfirmMcpToolAsync(SemaphoreSlim gate, McpToolConfirmation mcp, string[] trustedServers,
        bool assumeYes, ApprovalChannel approvals, CancellationToken cancellationToken)
    {
        // --yes is checked before trust, so it approves untrusted servers too.
        if (assumeYes)
        {
            return true;
        }

        // The server name must match exactly and case-sensitively.
        if (((IList<string>)trustedServers).Contains(mcp.Server))
        {
            // The gate is taken here only so the auto-approval line does not interleave with a
            // prompt that is already open.
            await gate.WaitAsync(cancellationToken);
            try
            {
                await Console.Out.WriteLineAsync($"[trusted] MCP tool '{mcp.Tool}' on '{mcp.Server}' auto-approved");
                return true;
            }
            finally
            {
                gate.Release();
            }
        }

        return await ConfirmActionAsync(gate, "mcp", McpToolAction(mcp), McpDetail(mcp), approvals, cancellationToken);
    }

    private static string McpDetail(McpToolConfirmation mcp)
    {
        var detail = $"server: {mcp.Server}\ntool: {mcp.Tool}";
        return mcp.ArgumentPreview is null
            ? detail
            : detail + "\n" + "arguments: " + mcp.ArgumentPreview;
    }

    internal static async Task<bool> ConfirmActionAsync(
        SemaphoreSlim gate, string kind, string action, string? detail, ApprovalChannel approvals, CancellationToken cancellationToken)
    {
        // The host and MCP confirmations of a job share this gate, so only one question is on the
        // terminal at a time. A second action waits here until the first is answered.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Without interactive input, only the web can answer. The action stays held until it
            // does, or until the run is cancelled, which denies it.
            if (!Program.HasInteractiveInput())
            {
                await Console.Out.WriteLineAsync($"[confirm] The agent wants to {action}; waiting for an answer on the web (open the project's schedule).");
                return await AwaitApprovalAsync(approvals, kind, action, detail, cancellationToken);
            }

            await Console.Out.WriteAsync($"[confirm] The agent wants to {action}. Allow? [y/N] ");
            using var web = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var fromWeb = AwaitApprovalAsync(approvals, kind, action, detail, web.Token);
            // The read waits on the shared console reader, so a read that the web answer withdraws
            // leaves the next typed line to the next prompt instead of swallowing it.
            var fromTerminal = QuestionPrompt.ReadLineAsync(web.Token);
            // If the web answer has already completed, it wins without waiting on the terminal.
            // Otherwise the first of the two to finish decides. A web failure or a dropped stream
            // also completes fromWeb, as a denial.
            var race = fromWeb.IsCompleted ? fromWeb : await Task.WhenAny(fromTerminal, fromWeb);
            // This withdraws the losing side. If the terminal answered, the pending web question
            // is cancelled, and AwaitApprovalAsync then returns false, which is ignored.
            web.Cancel();
            // A read cancelled with the run leaves the answer to the web side, which then denies.
            if (ReferenceEquals(race, fromWeb) || fromTerminal.IsCanceled)
            {
                await Console.Out.WriteLineAsync();
                return await fromWeb;
            }

            var answer = await fromTerminal;
            var allowed = answer is not null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
            await Console.Error.WriteLineAsync(allowed ? "[allowed]" : "[denied]");
            return allowed;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    ///     Asks the server for the decision on the web. A transport failure or a dropped
    ///     stream answers DENY: nobody approved anything, so an unresolvable question must
    ///     not run the action. The answer names who decided so this terminal can show it.
    /// </summary>
    private static async Task<bool> AwaitApprovalAsync(
        ApprovalChannel approvals, string kind, string action, string? detail, CancellationToken cancellationToken)
    {
        try
        {
            var decision = await approvals.AskAsync(kind, action, detail, cancellationToken);
            await Console.Error.WriteLineAsync(decision.Approved
                ? AnswererLine("approved", decision.AnsweredBy)
                : AnswererLine("denied", decision.AnsweredBy));
            return decision.Approved;
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            // A cancelled wait means the question was withdrawn or the run is stopping, so it
            // answers no.
            return false;
        }
        catch (Exception ex) when (ex is Grpc.Core.RpcException or InvalidOperationException)
        {
            return false;
        }
    }

    private static string AnswererLine(string verb, string? answeredBy) =>
        string.IsNullOrEmpty(answeredBy) ? $"[{verb} on the web]" : $"[{verb} on the web by {answeredBy}]";

    /// <summary>
    ///     One question, two answerers: confirm actions are held on the server
    ///     while this CLI runs, and every web surface that opened the project's
    ///     schedule can answer too.
    /// </summary>
    internal sealed class ApprovalChannel(IWorkerGateway gateway, string jobId, Func<string, string> scrub)
    {
        public Task<ApprovalDecision> AskAsync(string kind, string description, string? detail, CancellationToken cancellationToken)
        {
            // The "N" format gives 32 hex digits without hyphens, unique per question.
            var requestId = Guid.NewGuid().ToString("N");
            var message = new WorkerMessage
            {
                ApprovalRequest = new ApprovalRequest
                {
                    JobId = jobId,
                    RequestId = requestId,
                    Kind = kind,
                    Description = scrub(description),
                    Detail = detail is null ? string.Empty : scrub(detail)
                }
            };
            return gateway.RequestApprovalAsync(message, requestId, cancellationToken);
        }
    }

    /// <summary>
    ///     Reads the gateway stream while a job runs: a cancel for this job stops it, and
    ///     replies and notices are routed. Returns true when the stream was lost.
    /// </summary>
    internal static async Task<bool> ListenForJobAsync(
        IWorkerGateway gateway, string jobId, RunNoticeAlert noticeAlert,
        CancellationTokenSource runCancellation, Action? onStreamLost)
    {
        try
        {
            // Reads use runCancellation, so cancelling the run also ends this listener.
            while (await gateway.ReadNextAsync(runCancellation.Token))
            {
                var message = gateway.CurrentMessage;
                switch (message.PayloadCase)
                {
                    case ServerMessage.PayloadOneofCase.Cancel:
                        // A cancel for another job id is ignored.
                        if (message.Cancel.JobId == jobId)
                        {
                            await Console.Error.WriteLineAsync("The server cancelled this job; stopping.");
                            await runCancellation.CancelAsync();
                            // A server cancel is not a lost stream.
                            return false;
                        }

                        break;
                    case ServerMessage.PayloadOneofCase.RunNotice:
                        await noticeAlert.ShowAsync(message.RunNotice, runCancellation.Token);
                        break;
                    case ServerMessage.PayloadOneofCase.ToolReportResult:
                        gateway.Complete(message.ToolReportResult.RequestId, message.ToolReportResult.Message);
                        break;
                    case ServerMessage.PayloadOneofCase.ReviewEntriesReply:
                        gateway.Complete(message.ReviewEntriesReply.RequestId, message.ReviewEntriesReply.Entries);
                        break;
                    case ServerMessage.PayloadOneofCase.ApprovalReply:
                        gateway.CompleteApproval(
                            message.ApprovalReply.RequestId,
                            message.ApprovalReply.Approved,
                            message.ApprovalReply.AnsweredBy);
                        break;
                }
            }

            // A stream that ends while the job is still running counts as lost.
            onStreamLost?.Invoke();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex) when (ex is Grpc.Core.RpcException or InvalidOperationException)
        {
            // A failure after the run was already cancelled is part of that stop, not a loss.
            if (runCancellation.IsCancellationRequested)
            {
                return false;
            }

            onStreamLost?.Invoke();
            return true;
        }
    }

    private static bool IsTransportFailure(Grpc.Core.RpcException exception) =>
        exception.StatusCode is Grpc.Core.StatusCode.Unknown or Grpc.Core.StatusCode.Internal or Grpc.Core.StatusCode.Unavailable;

    private static void ReportGatewayFailure(Uri gateway, Grpc.Core.RpcException exception)
    {
        Console.Error.WriteLine($"Could not connect to the worker gateway at {Program.Display(gateway)}: {exception.Status.Detail}");
        ReportGatewayHint(gateway);
    }

    private static void ReportGatewayHint(Uri gateway)
    {
        Console.Error.WriteLine("The worker gateway speaks gRPC (HTTP/2) only; the REST port cannot serve it.");
        Console.Error.WriteLine("Pass --gateway <url> (or set CODON_GATEWAY) pointing at the API's gRPC port, e.g. http://localhost:8081.");
    }

    private static bool MatchesRequest(AssignJob assignment, RunOptions options)
    {
        if (!string.Equals(assignment.ProjectId, options.Project, StringComparison.Ordinal))
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(options.Job) ||
               (Guid.TryParse(assignment.JobId, out var assigned) &&
                Guid.TryParse(options.Job, out var requested) &&
                assigned == requested);
    }

    private static async Task<string?> FindRemoteMismatchAsync(AssignJob assignment, string checkoutRoot, CancellationToken cancellationToken)
    {
        // An assignment without a usable clone URL skips the check.
        var expected = NormalizeRemote(assignment.RepoCloneUrl);
        if (expected is null)
        {
            return null;
        }

        string actualUrl;
        try
        {
            var out_ = await ProcessRunner.RunAsync("git", new[] { "-C", checkoutRoot, "remote", "get-url", "origin" },
                cancellationToken, GitTimeout);
            // A checkout with no origin remote also skips the check.
            if (!out_.Ok)
            {
                return null;
            }

            actualUrl = out_.Output.Trim();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }

        var actual = NormalizeRemote(actualUrl);
        // An origin that cannot be normalized, such as a local path, is never reported as a
        // mismatch.
        return actual is not null && !string.Equals(expected, actual, StringComparison.Ordinal)
            ? $"--path '{checkoutRoot}' is on remote '{actual}', but this job targets '{expected}'."
            : null;
    }

    private static string? NormalizeRemote(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var repository = url.Trim();
        // Authentication and port choose how to reach a repository, not which repository it
        // is. Compare the cloned host+path spelling from both HTTPS and SSH remotes so a
        // correct private checkout cannot be rejected for its configured :port component.
        if (Uri.TryCreate(repository, UriKind.Absolute, out var httpsUri) && !string.IsNullOrEmpty(httpsUri.Host))
        {
            repository = httpsUri.Host + httpsUri.AbsolutePath;
        }
        else
        {
            // Local-user shorthand is `user@host:path`; never treat a simple Windows
            // drive letter such as C:\Repo as a remote host.
            var credentialSeparator = repository.IndexOf('@');
            var repositorySeparator = repository.IndexOf(':');
            // The colon must come after the '@'. A path with no '@', such as C:\Repo, yields null.
            if (credentialSeparator < 0 || repositorySeparator <= credentialSeparator)
            {
                return null;
            }

            repository = repository[(credentialSeparator + 1)..repositorySeparator] + "/" + repository[(repositorySeparator + 1)..];
        }

        repository = repository.TrimEnd('/');
        if (repository.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            repository = repository[..^4];
        }

        // Lowercasing makes the comparison case-insensitive.
        return repository.ToLowerInvariant();
    }

    private sealed record RunOptions(
        string? Server,
        string? Gateway,
        string? Project,
        string? Path,
        string? Job,
        bool Yes);

    private static async Task RunHeartbeatAsync(Func<WorkerMessage, CancellationToken, Task> send, CancellationToken cancellationToken)
    {
        // The first heartbeat goes out one interval, 15 s, after the stream opens, not
        // immediately.
        using var timer = new PeriodicTimer(HeartbeatInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await send(new WorkerMessage { Heartbeat = new Heartbeat() }, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or Grpc.Core.RpcException or InvalidOperationException)
        {
            // The main loop owns stream failures; the heartbeat just stops with it.
        }
    }

    private static RunOptions ParseOptions(string[] args)
    {
        string? server = null, gateway = null, project = null, path = null, job = null;
        var yes = false;
        var index = 0;

        // A flag at the end of the arguments with no value following it is a usage error.
        string Next(string name)
        {
            if (index >= args.Length)
            {
                throw new UsageException(name + " requires a value");
            }

            return args[index++];
        }

        while (index < args.Length)
        {
            var argument = args[index++];
            // A repeated option overwrites the earlier value. --yes takes no value.
            switch (argument)
            {
                case "--server" or "-s":
                    server = Next("--server");
                    break;
                case "-g" or "--gateway":
                    gateway = Next("--gateway");
                    break;
                case "--project":
                    project = Next("--project");
                    break;
                case "--path":
                    path = Next("--path");
                    break;
                case "--job":
                    job = Next("--job");
                    break;
                case "-y" or "--yes":
                    yes = true;
                    break;
                default:
                    // The name=value forms accept an empty value. An empty --project or --path is
                    // then rejected by ExecuteAsync.
                    if (argument.StartsWith("--server=", StringComparison.Ordinal))
                    {
                        server = argument["--server=".Length..];
                    }
                    else if (argument.StartsWith("--gateway=", StringComparison.Ordinal))
                    {
                        gateway = argument["--gateway=".Length..];
                    }
                    else if (argument.StartsWith("--project=", StringComparison.Ordinal))
                    {
                        project = argument["--project=".Length..];
                    }
                    else if (argument.StartsWith("--path=", StringComparison.Ordinal))
                    {
                        path = argument["--path=".Length..];
                    }
                    else if (argument.StartsWith("--job=", StringComparison.Ordinal))
                    {
                        job = argument["--job=".Length..];
                    }
                    else
                    {
                        throw new UsageException($"unexpected argument '{argument}'");
                    }

                    break;
            }
        }

        return new RunOptions(server, gateway, project, path, job, yes);
    }
}
