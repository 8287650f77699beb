using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Codon.StandIn.Server;
using Codon.Tests.Server;
using Codon.Tests.Agents;
using Codon.Tests.Worker;
using Codon.Worker;
using Codon.Worker.Contracts;
using Google.Protobuf;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Codon.Tests.WorkerService;

/// <summary>
/// The worker program against the stand-in server, with the docker stand-in first on PATH: it
/// announces itself, heartbeats, runs and cancels jobs, and reclaims storage.
/// </summary>
// COPILOT_STANDIN_SCRIPT, PATH and DOCKER_STANDIN_STATE are process-wide.
[Collection(CopilotStandInCollection.Name)]
public sealed class WorkerServiceTests
{
    private static readonly string DockerStandIn = FindDockerStandIn();

    private static string FindDockerStandIn()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "docker", "docker"))) directory = directory.Parent!;
        return Path.Combine(directory.FullName, "stubs", "docker");
    }

    /// <summary>Puts the docker stand-in first on PATH, keeping its state in the repository's folder.</summary>
    private static void UseDockerStandIn(GitRepo repo)
    {
        Environment.SetEnvironmentVariable("PATH", DockerStandIn + ":" + Environment.GetEnvironmentVariable("PATH")!.Replace(DockerStandIn + ":", ""));
        Environment.SetEnvironmentVariable("DOCKER_STANDIN_STATE", Path.Combine(repo.Root, "docker"));
    }

    /// <summary>A finished job's workspace of 10 000 bytes, which no running job owns.</summary>
    private static async Task<string> LeftoverWorkspaceAsync(GitRepo repo)
    {
        var workspace = Path.Combine(repo.Root, "workspaces", Guid.NewGuid().ToString());
        Directory.CreateDirectory(workspace);
        // 10 000 'x' characters written as UTF-8 are exactly 10 000 bytes, which the storage and
        // reclaim tests assert.
        await File.WriteAllTextAsync(Path.Combine(workspace, "big.bin"), new string('x', 10_000));
        return workspace;
    }

    /// <summary>The stand-in server with the given jobs, and the worker program dialing it with the worker token.</summary>
    private sealed class Run : IAsyncDisposable
    {
        private readonly StringWriter _log = new();
        private WebApplication _server = null!;
        private IHost _worker = null!;

        public required GitRepo Repo { get; init; }

        public string WorkspaceRoot => Path.Combine(Repo.Root, "workspaces");

        public static async Task<Run> StartAsync(GitRepo repo, string jobs = "[]", params string[] serverArgs)
        {
            var run = new Run { Repo = repo };
            var file = Path.Combine(repo.Root, "jobs.json");
            await File.WriteAllTextAsync(file, jobs);
            UseDockerStandIn(repo);
            // The server logs from several threads, so the shared writer is wrapped to keep its
            // lines whole for ReceivedAsync to parse.
            run._server = StandInServer.Build(["--port", CliEndToEndTests.FreePortPair().ToString(), "--jobs", file, .. serverArgs], TextWriter.Synchronized(run._log));
            await run._server.StartAsync();
            run._worker = WorkerProgram.CreateBuilder([
                "--Worker:Token=" + run._server.Services.GetRequiredService<ServerTokens>().WorkerToken,
                "--Worker:WorkspaceRoot=" + run.WorkspaceRoot, "--Logging:LogLevel:Default=Warning"]).Build();
            await run._worker.StartAsync();
            return run;
        }

        /// <summary>The first message of that kind the server printed, waiting for it up to a minute.</summary>
        public async Task<WorkerMessage> ReceivedAsync(WorkerMessage.PayloadOneofCase kind, Func<WorkerMessage, bool>? match = null)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromMinutes(1))
            {
                string text;
                lock (_log) text = _log.ToString();
                // Server lines read "worker <kind>: <json>". Kind names hold no colon, so the JSON
                // starts after the first one.
                var found = text.Split('\n').Where(line => line.StartsWith($"worker {kind}: ", StringComparison.Ordinal))
                    .Select(line => JsonParser.Default.Parse<WorkerMessage>(line[(line.IndexOf(':') + 1)..]))
                    .FirstOrDefault(message => match?.Invoke(message) ?? true);
                if (found is not null) return found;
                await Task.Delay(100);
            }

            throw new TimeoutException($"No {kind} reached the server:\n{_log}");
        }

        public Task<WorkerMessage> FinalStatusAsync(string jobId) => ReceivedAsync(WorkerMessage.PayloadOneofCase.JobStatus,
            message => message.JobStatus.JobId == jobId && message.JobStatus.Status != "Running");

        public async ValueTask DisposeAsync()
        {
            // The worker is stopped while the server is still up to take its stream down.
            await _worker.StopAsync();
            _worker.Dispose();
            await _server.StopAsync();
            await _server.DisposeAsync();
            // The script variable is process-wide, so it is cleared for the next test in the
            // collection.
            Environment.SetEnvironmentVariable("COPILOT_STANDIN_SCRIPT", null);
        }
    }

    /// <summary>A Docker-mode development job whose stand-in agent plays <paramref name="steps"/>, as the jobs file holds it.</summary>
    private static async Task<(string Id, string Jobs)> DockerJobAsync(GitRepo repo, string? cancelOn, params object[] steps)
    {
        var script = Path.Combine(repo.Root, "script.json");
        await File.WriteAllTextAsync(script, JsonSerializer.Serialize(steps));
        Environment.SetEnvironmentVariable("COPILOT_STANDIN_SCRIPT", script);
        var job = new AssignJob
        {
            JobId = Guid.NewGuid().ToString(), ProjectId = "demo", RepoCloneUrl = repo.Remote, BaseBranch = "main",
            JobBranch = GitRepo.JobBranch, WorkItemTitle = "Greet the reader", Phase = "development", ExecutionMode = "docker",
            LlmBaseUrl = "http://127.0.0.1:9/v1", LlmToken = "token",
        };
        // The job goes through protobuf's JSON form so the jobs file uses the field names the
        // server parses.
        var item = JsonNode.Parse(JsonFormatter.Default.Format(job))!.AsObject();
        // cancelOn sits outside AssignJob. It names the event kind on which the server cancels the
        // job.
        if (cancelOn is not null) item["cancelOn"] = cancelOn;
        return (job.JobId, new JsonArray(item).ToJsonString());
    }

    private static object Tool(string name, object arguments) => new { tool = name, arguments };

    private static async Task<string> DockerAsync(params string[] args)
    {
        var result = await ProcessRunner.RunAsync("docker", args, CancellationToken.None, TimeSpan.FromMinutes(1));
        Assert.True(result.Ok, result.Output);
        return result.Output;
    }

    [Fact]
    public async Task Docker_mode_development_job_runs_its_commands_in_the_container_and_is_reported_done()
    {
        using var repo = await GitRepo.CreateAsync();
        var (id, jobs) = await DockerJobAsync(repo, null,
            Tool("write", new { path = "hello.txt", content = "hello\n", reason = "greets the reader" }),
            Tool("bash", new { command = "pwd > where.txt" }),
            Tool("git_commit", new { message = "Add hello" }));
        await using var run = await Run.StartAsync(repo, jobs);

        var hello = (await run.ReceivedAsync(WorkerMessage.PayloadOneofCase.Hello)).Hello;
        Assert.Equal(["docker"], hello.Backends);
        Assert.True(hello.ContainerFeatures);
        Assert.Equal("Succeeded", (await run.FinalStatusAsync(id)).JobStatus.Status);
        Assert.Equal("hello", await repo.RemoteGitAsync("show", GitRepo.JobBranch + ":hello.txt"));
        // The command ran where the container mounts the job's checkout.
        Assert.Equal("/workspace", await repo.RemoteGitAsync("show", GitRepo.JobBranch + ":where.txt"));
        // Only the default image may remain. Anything else was built or left behind by the job.
        Assert.Equal("codon-default|latest", await DockerAsync("images", "--format", "{{.Repository}}|{{.Tag}}"));
        Assert.Empty(await DockerAsync("ps", "-a"));
    }

    [Fact]
    public async Task Heartbeat_carries_the_storage_figures()
    {
        using var repo = await GitRepo.CreateAsync();
        UseDockerStandIn(repo);
        await File.WriteAllTextAsync(Path.Combine(repo.Root, "Dockerfile"), "FROM ubuntu:24.04\n");
        // Building this image makes both codon-images and build-cache non-zero.
        await DockerAsync("build", "-f", Path.Combine(repo.Root, "Dockerfile"), "-t", "codon-sandbox-demo", repo.Root);
        await LeftoverWorkspaceAsync(repo);
        await using var run = await Run.StartAsync(repo);
        var heartbeat = (await run.ReceivedAsync(WorkerMessage.PayloadOneofCase.Heartbeat)).Heartbeat;

        Assert.True(heartbeat.DockerTotalBytes > 0 && heartbeat.WorkspaceTotalBytes > 0);
        var storage = heartbeat.Storage.ToDictionary(category => category.Name, category => category.Bytes);
        // Key order is compared too, so the heartbeat must list the categories in this order.
        Assert.Equal(["codon-images", "other-images", "build-cache", "container-logs", "workspaces"], storage.Keys);
        Assert.True(storage["codon-images"] > 0 && storage["build-cache"] > 0);
        Assert.Equal(10_000, storage["workspaces"]);
    }

    [Fact]
    public async Task Reclaim_request_is_answered_scope_by_scope()
    {
        using var repo = await GitRepo.CreateAsync();
        // A finished job's workspace and the container a crashed worker left on it.
        UseDockerStandIn(repo);
        var orphan = await LeftoverWorkspaceAsync(repo);
        // The name codon-job-<workspace folder> and the mount make this look like a job container
        // whose job is gone.
        await DockerAsync("run", "-d", "--name", "codon-job-" + Path.GetFileName(orphan), "-v", orphan + ":/workspace", "ubuntu", "sleep", "infinity");
        await using var run = await Run.StartAsync(repo, "[]", "--reclaim", "orphan-containers,workspaces,build-cache");

        var report = (await run.ReceivedAsync(WorkerMessage.PayloadOneofCase.ReclaimResult)).ReclaimResult;
        // Scopes come back in the order they were requested, so Scopes[1] is workspaces.
        Assert.Equal([("orphan-containers", "ok"), ("workspaces", "ok"), ("build-cache", "refused")],
            report.Scopes.Select(scope => (scope.Scope, scope.Status)));
        Assert.Equal(10_000, report.Scopes[1].BytesReclaimed);
        Assert.False(Directory.Exists(orphan));
        Assert.Empty(await DockerAsync("ps", "-a"));
    }

    /// <summary>The stand-in server alone, with the given jobs.</summary>
    private static async Task<WebApplication> StartServerAsync(string jobs = "[]")
    {
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, jobs);
        var server = StandInServer.Build(["--port", CliEndToEndTests.FreePortPair().ToString(), "--jobs", file], TextWriter.Null);
        // The file may go before StartAsync because the test below still expects its job, so Build
        // has already read it.
        File.Delete(file);
        await server.StartAsync();
        return server;
    }

    [Fact]
    public async Task A_refused_token_ends_the_program_with_a_failure()
    {
        await using var server = await StartServerAsync();
        var token = server.Services.GetRequiredService<ServerTokens>().WorkerToken;
        // Well formed, but not the secret the server minted.
        var refused = token[..^1] + (token[^1] == '0' ? '1' : '0');

        // Exit code 1 is the program's failure result for a refused token.
        Assert.Equal(1, await WorkerProgram.Main(["--Worker:Token=" + refused, "--Logging:LogLevel:Default=None"]));
    }

    [Fact]
    public async Task A_job_cancelled_during_its_send_leaves_the_stream_to_the_other_jobs()
    {
        var id = Guid.NewGuid().ToString();
        await using var server = await StartServerAsync($"[{{\"jobId\": \"{id}\"}}]");
        var tokens = server.Services.GetRequiredService<ServerTokens>();
        using var channel = Grpc.Net.Client.GrpcChannel.ForAddress(tokens.GatewayUrl);
        using var call = new WorkerGateway.WorkerGatewayClient(channel).Connect(new Grpc.Core.Metadata { { "authorization", "Bearer " + tokens.WorkerToken } });
        using var session = new WorkerSession(call);

        // An event too big for one flow-control window is still being written when its job is cancelled.
        using var job = new CancellationTokenSource();
        // 4 << 20 is 4 194 304 characters. Its job id differs from the queued job's, so only the
        // send is affected.
        var send = session.SendAsync(new WorkerMessage { JobEvent = new JobTelemetry { JobId = "other", Kind = "log", Text = new string('x', 4 << 20) } }, job.Token);
        await job.CancelAsync();
        // The cancelled send must complete without throwing, or the test fails here.
        await send;

        // The stream must still carry whole messages: a job request is answered with the
        // assignment of the queued job.
        await session.SendAsync(new WorkerMessage { JobRequest = new JobRequest() }, CancellationToken.None);
        Assert.True(await session.ReadNextAsync(CancellationToken.None));
        Assert.Equal(id, session.CurrentMessage.Assign.JobId);
    }

    [Fact]
    public async Task Cancel_stops_the_running_job()
    {
        using var repo = await GitRepo.CreateAsync();
        // The server cancels on the first tool report, which comes as the long command starts.
        var (id, jobs) = await DockerJobAsync(repo, "tool", Tool("bash", new { command = "true" }), Tool("bash", new { command = "sleep 40" }));
        await using var run = await Run.StartAsync(repo, jobs);
        var clock = Stopwatch.StartNew();

        Assert.Equal("Cancelled", (await run.FinalStatusAsync(id)).JobStatus.Status);
        // 30 s is under the 40 s sleep, so reaching Cancelled in time means the command was
        // stopped, not left to finish.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), $"took {clock.Elapsed}");
        Assert.Empty(await DockerAsync("ps", "-a"));
    }
}
