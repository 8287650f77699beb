using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Codon.StandIn.Server;
using Codon.Tests.Worker;
using Codon.Worker.Contracts;
using Google.Protobuf;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Codon.Tests.Server;

/// <summary>
/// Each codon command that needs a server, run as the real program (codon.dll with its own HOME)
/// against the stand-in server started here on free loopback ports.
/// </summary>
public sealed class CliEndToEndTests : IAsyncLifetime
{
    private const string Project = "demo";
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own HOME and saved login.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("codon-home-").FullName;
    private WebApplication? _server;

    private async Task<string> StartServerAsync(params AssignJob[] jobs)
    {
        var file = Path.Combine(_home, "jobs.json");
        // The jobs file is a JSON array of AssignJob messages in protobuf JSON, for the server to
        // hand out.
        await File.WriteAllTextAsync(file, "[" + string.Join(",", jobs.Select(job => JsonFormatter.Default.Format(job))) + "]");
        // The server takes one port and the gateway the next, so both must be free. The server log
        // is discarded.
        _server = StandInServer.Build(["--port", FreePortPair().ToString(), "--jobs", file], TextWriter.Null);
        await _server.StartAsync();
        // The device token is what auth login takes.
        return _server.Services.GetRequiredService<ServerTokens>().DeviceToken;
    }

    /// <summary>Starts the server and logs the CLI in to it.</summary>
    private async Task LoginAsync(params AssignJob[] jobs)
    {
        using var login = Codon("auth", "login", await StartServerAsync(jobs));
        await login.SucceedsAsync();
    }

    [Fact]
    public async Task Auth_login_then_status_reports_the_user_and_a_valid_token()
    {
        var token = await StartServerAsync();
        using (var login = Codon("auth", "login", token))
        {
            await login.SucceedsAsync();
            Assert.Contains($"Logged in as {ServerTokens.UserName} (device '{ServerTokens.DeviceLabel}')", login.Output);
        }
        using var status = Codon("auth", "status");
        await status.SucceedsAsync();
        Assert.Contains("Token:  valid", status.Output);
    }

    /// <summary>
    /// Logs in with one development job whose stand-in agent plays <paramref name="steps"/>, then writes
    /// and commits hello.txt; runs it with --job from a pipe and checks that the commit reached the remote.
    /// </summary>
    private async Task<string> RunDevelopmentJobAsync(GitRepo repo, params object[] steps)
    {
        var job = Job(repo);
        job.LlmBaseUrl = "http://127.0.0.1:9/v1";
        job.LlmToken = "stand-in";
        await LoginAsync(job);
        var script = Path.Combine(_home, "script.json");
        // The caller's steps run first. The write and commit come last, so a finished run must
        // leave "Add hello" on the remote.
        await File.WriteAllTextAsync(script, JsonSerializer.Serialize<object[]>(
        [
            .. steps,
            new { tool = "write", arguments = new { path = "hello.txt", content = "hello\n", reason = "greets the reader" } },
            new { tool = "git_commit", arguments = new { message = "Add hello" } },
        ]));

        // The script reaches the agent through COPILOT_STANDIN_SCRIPT, set in Codon.
        using var run = Codon(["run", "--project", Project, "--path", repo.Seed, "--job", job.JobId, "--yes"], script);

        await run.SucceedsAsync();
        // Reading the job branch from the remote proves the commit was pushed, not just made.
        Assert.Equal("Add hello", await repo.RemoteGitAsync("log", "-1", "--format=%s", GitRepo.JobBranch));
        return run.Output;
    }

    [Fact]
    public async Task Run_job_of_a_development_job_pushes_its_commit_to_the_remote()
    {
        using var repo = await GitRepo.CreateAsync();
        await RunDevelopmentJobAsync(repo);
    }

    [Fact]
    public async Task Run_job_from_a_pipe_gets_a_refused_approval_and_still_finishes()
    {
        using var repo = await GitRepo.CreateAsync();
        var outside = Path.Combine(_home, "somewhere");

        // Only the server can answer, and the job item does not approve.
        var output = await RunDevelopmentJobAsync(repo, new { tool = "bash", arguments = new { command = $"touch {outside}" } });

        // The denial text and the missing file together show the command never ran.
        Assert.Contains("[denied on the web by the stand-in server]", output);
        Assert.False(File.Exists(outside));
    }

    [Fact]
    public async Task Resident_run_takes_two_jobs_in_turn_and_prints_their_run_notices()
    {
        using var repo = await GitRepo.CreateAsync();
        AssignJob first = Job(repo), second = Job(repo);
        await LoginAsync(first, second);

        using var run = Codon("run", "--project", Project, "--path", repo.Seed, "--yes");

        // Jobs are taken in turn, so once the second job has finished the first must already have
        // done so.
        await run.UntilAsync($"[job-finished] Job {second.JobId} Succeeded");
        Assert.True(run.Output.Contains($"[job-finished] Job {first.JobId} Succeeded"), run.Output);
        // Both jobs must run over one connection, with no reconnect between them.
        Assert.DoesNotContain("Lost the connection", run.Output);
    }

    [Fact]
    public async Task Assistant_one_shot_prints_the_streamed_reply()
    {
        await LoginAsync();
        using var assistant = Codon("assistant", "-p", Project, "hello from the test");
        await assistant.SucceedsAsync();
        // A line of its own, apart from the "You: …" echo.
        Assert.Contains("hello from the test", assistant.Lines);

        // The conversation started without a title is titled as the server titles it.
        using var again = Codon("assistant", "-p", Project, "-n");
        await again.SucceedsAsync();
        Assert.Contains("Opened 'Assistant'", again.Output);
    }

    [Fact]
    public async Task Assistant_question_is_answered_at_the_prompt()
    {
        await LoginAsync();
        // A question is asked only of a terminal, so the CLI runs under script(1) on a pseudo-terminal.
        using var assistant = Codon(["assistant", "-p", Project, "ask: Which colour?"], null, terminal: true);
        // Waiting for the question first means the answer is read as its reply.
        await assistant.UntilAsync("Which colour?");
        await assistant.WriteLineAsync("blue");
        await assistant.SucceedsAsync();
        Assert.Contains("blue", assistant.Lines);
    }

    private static AssignJob Job(GitRepo repo) => new()
    {
        JobId = Guid.NewGuid().ToString(),
        ProjectId = Project,
        RepoCloneUrl = repo.Remote,
        BaseBranch = "main",
        JobBranch = GitRepo.JobBranch,
        Phase = "development",
        WorkItemTitle = "Greet the reader",
    };

    // A port whose next port is free too, for the gateway.
    internal static int FreePortPair()
    {
        // Retries until the port above a random free one is free too. The first listener stays
        // bound while the next port is tried, and both are released before returning, so the
        // server can take them.
        while (true)
        {
            var first = new TcpListener(IPAddress.Loopback, 0);
            first.Start();
            var port = ((IPEndPoint)first.LocalEndpoint).Port;
            try
            {
                var second = new TcpListener(IPAddress.Loopback, port + 1);
                second.Start();
                second.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
            finally
            {
                first.Stop();
            }
        }
    }

    private Cli Codon(params string[] args) => Codon(args, null);

    private Cli Codon(string[] args, string? script, bool terminal = false)
    {
        var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
        // codon runs from its own build output, whose deps.json finds its packages.
        var codon = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Codon.Tests"), "006_CodonCli"), "codon.dll");
        string[] command = [dotnet, codon, .. args];
        // On a terminal, script(1) runs the whole command line on a pseudo-terminal: -q quiet, -f
        // flush, -e pass on the child's exit code, -c the command, and /dev/null for the
        // transcript.
        var start = new ProcessStartInfo(terminal ? "script" : command[0])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        if (terminal)
            foreach (var arg in (string[])["-qfec", string.Join(' ', command.Select(a => $"'{a}'")), "/dev/null"]) start.ArgumentList.Add(arg);
        else
            foreach (var arg in command[1..]) start.ArgumentList.Add(arg);
        // Its own HOME keeps the CLI's saved login apart from the user's. The variables are
        // removed so the outer environment cannot point the CLI at another server.
        start.Environment["HOME"] = _home;
        start.Environment.Remove("CODON_SERVER");
        start.Environment.Remove("CODON_GATEWAY");
        if (script is not null) start.Environment["COPILOT_STANDIN_SCRIPT"] = script;
        return new Cli(start);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_server is not null) await _server.DisposeAsync();
        // The server is stopped before its jobs file and HOME are deleted.
        Directory.Delete(_home, recursive: true);
    }

    /// <summary>One codon process, its stdout and stderr read together.</summary>
    private sealed class Cli : IDisposable
    {
        /// <summary>
        /// Every wait is bounded, so a hung CLI fails the test instead of stalling the run.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromMinutes(2);
        private readonly Process _process = new();
        private readonly StringBuilder _output = new();

        public Cli(ProcessStartInfo start)
        {
            _process.StartInfo = start;
            // Both streams feed one buffer. Their handlers run on other threads, so every read and
            // write of it takes the lock.
            _process.OutputDataReceived += (_, e) => Append(e.Data);
            _process.ErrorDataReceived += (_, e) => Append(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public string[] Lines => Output.Split('\n', StringSplitOptions.TrimEntries);

        public async Task SucceedsAsync()
        {
            using var timeout = new CancellationTokenSource(Patience);
            await _process.WaitForExitAsync(timeout.Token);
            // The whole output goes into the failure message.
            Assert.True(_process.ExitCode == 0, $"exit {_process.ExitCode}:\n{Output}");
        }

        public async Task UntilAsync(string text)
        {
            var deadline = DateTime.UtcNow + Patience;
            while (!Output.Contains(text))
            {
                // Fails early if the process exits without ever printing the text.
                Assert.True(DateTime.UtcNow < deadline && !_process.HasExited, $"'{text}' never came:\n{Output}");
                await Task.Delay(100);
            }
        }

        public async Task WriteLineAsync(string line)
        {
            await _process.StandardInput.WriteAsync(line + "\n");
            // Flushing sends the line now; otherwise the CLI could wait on buffered input.
            await _process.StandardInput.FlushAsync();
        }

        private void Append(string? line)
        {
            lock (_output) _output.AppendLine(line);
        }

        public void Dispose()
        {
            // The whole tree is killed because under script(1) the codon process is a grandchild.
            if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            _process.Dispose();
        }
    }
}
