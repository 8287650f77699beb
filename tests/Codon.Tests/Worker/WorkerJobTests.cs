using System.Text.Json;
using Codon.Agents;
using Codon.Tests.Agents;
using Codon.Application.Agents;
using Codon.Application.Instance;
using Codon.Application.Providers;
using Codon.Application.Storage;
using Codon.Worker;
using Codon.Worker.Contracts;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Codon.Tests.Worker;

/// <summary>
/// A git repository made for one test: a bare remote with <c>main</c> and the job branch
/// <c>codon/job</c>, and a seed clone to shape both from.
/// </summary>
public sealed class GitRepo : IDisposable
{
    public const string JobBranch = "codon/job";

    public string Root { get; } = Directory.CreateTempSubdirectory("codon-worker-").FullName;

    public string Remote => Path.Combine(Root, "remote.git");

    public string Seed => Path.Combine(Root, "seed");

    public static async Task<GitRepo> CreateAsync()
    {
        var repo = new GitRepo();
        await Run(repo.Root, "init", "--bare", "-b", "main", repo.Remote);
        await Run(repo.Root, "clone", repo.Remote, repo.Seed);
        await File.WriteAllTextAsync(Path.Combine(repo.Seed, "a.txt"), "one\ntwo\nthree\n");
        await repo.GitAsync("add", "-A");
        await repo.GitAsync("commit", "-qm", "Start");
        await repo.GitAsync("branch", JobBranch);
        await repo.GitAsync("push", "origin", "main", JobBranch);
        return repo;
    }

    /// <summary>Commits one file on a branch of the seed and pushes it.</summary>
    public async Task CommitAsync(string branch, string file, string content, string message)
    {
        await GitAsync("checkout", "-q", branch);
        await File.WriteAllTextAsync(Path.Combine(Seed, file), content);
        await GitAsync("add", "-A");
        await GitAsync("commit", "-qm", message);
        await GitAsync("push", "-q", "origin", branch);
    }

    public Task<string> GitAsync(params string[] args) => Run(Seed, ["-C", Seed, "-c", "user.name=Test", "-c", "user.email=test@localhost", .. args]);

    public Task<string> RemoteGitAsync(params string[] args) => Run(Root, ["--git-dir", Remote, .. args]);

    private static async Task<string> Run(string directory, params string[] args)
    {
        var result = await ProcessRunner.RunAsync("git", args, CancellationToken.None, TimeSpan.FromMinutes(1), directory);
        Assert.True(result.Ok, $"git {string.Join(' ', args)}: {result.Output}");
        return result.Output;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>Every job phase, run through JobRunner the way <c>codon run</c> builds it.</summary>
// COPILOT_STANDIN_SCRIPT is process-wide, so these share the stand-in tests' non-parallel collection.
[Collection(CopilotStandInCollection.Name)]
public sealed class WorkerJobTests
{
    private static AssignJob Job(GitRepo repo, string phase) => new()
    {
        JobId = Guid.NewGuid().ToString(),
        ProjectId = "demo",
        RepoCloneUrl = repo.Remote,
        BaseBranch = "main",
        JobBranch = GitRepo.JobBranch,
        WorkItemTitle = "Greet the reader",
        Phase = phase,
        LlmBaseUrl = "http://localhost/llm",
        LlmToken = "token",
    };

    /// <summary>Runs the job with the stand-in agent playing the steps; returns what would go to the gateway.</summary>
    private static async Task<List<WorkerMessage>> RunAsync(GitRepo repo, AssignJob job, params object[] steps)
    {
        var script = Path.Combine(repo.Root, "script.json");
        await File.WriteAllTextAsync(script, JsonSerializer.Serialize(steps));
        Environment.SetEnvironmentVariable("COPILOT_STANDIN_SCRIPT", script);
        var sent = new List<WorkerMessage>();
        var reporter = new JobReporter(job.JobId, (message, _) =>
        {
            lock (sent) sent.Add(message);
            return Task.CompletedTask;
        });
        var copilotOptions = Options.Create(new CopilotAgentOptions());
        await using var copilot = new CopilotClientHost(copilotOptions, NullLogger<CopilotClientHost>.Instance);
        var agentRunner = new CopilotAgentRunner(copilot, new EnvironmentInstanceSettingsAccessor(copilotOptions,
            Options.Create(new StorageOptions()), Options.Create(new RepositoryOptions())));
        var worker = new WorkerOptions { Name = "test", Capacity = 1, ExecutionMode = ExecutionMode.Native, WorkspaceRoot = Path.Combine(repo.Root, "workspaces") };
        var runner = new JobRunner(Options.Create(worker), agentRunner, NullLogger<JobRunner>.Instance,
            HostAccess.Asking((_, _) => Task.FromResult(false)), new ResourceLedger());
        try
        {
            await runner.RunAsync(job, reporter, CancellationToken.None);
        }
        finally
        {
            Environment.SetEnvironmentVariable("COPILOT_STANDIN_SCRIPT", null);
        }

        return sent;
    }

    private static object Tool(string name, object arguments) => new { tool = name, arguments };

    private static JobStatusUpdate Final(List<WorkerMessage> sent) =>
        sent.Last(message => message.PayloadCase == WorkerMessage.PayloadOneofCase.JobStatus).JobStatus;

    [Fact]
    public async Task Development_pushes_the_commit_with_its_reason_note()
    {
        using var repo = await GitRepo.CreateAsync();
        var sent = await RunAsync(repo, Job(repo, "development"),
            Tool("write", new { path = "hello.txt", content = "hello\n", reason = "greets the reader" }),
            Tool("git_commit", new { message = "Add hello" }));

        Assert.Equal("Succeeded", Final(sent).Status);
        Assert.Equal("hello", await repo.RemoteGitAsync("show", GitRepo.JobBranch + ":hello.txt"));
        Assert.Equal("Add hello", await repo.RemoteGitAsync("log", "-1", "--format=%s", GitRepo.JobBranch));
        Assert.Contains("greets the reader", await repo.RemoteGitAsync("notes", "--ref=refs/notes/codon", "show", GitRepo.JobBranch));
        Assert.Contains(sent, message => message.JobEvent?.Kind == "reasons");
    }

    [Fact]
    public async Task Development_without_a_change_ends_as_no_changes()
    {
        using var repo = await GitRepo.CreateAsync();
        var before = await repo.RemoteGitAsync("rev-parse", GitRepo.JobBranch);
        var sent = await RunAsync(repo, Job(repo, "development"), Tool("declare_no_changes", new { reason = "The greeting exists already." }));

        Assert.Equal(("NoChanges", "The greeting exists already."), (Final(sent).Status, Final(sent).Detail));
        Assert.Equal(before, await repo.RemoteGitAsync("rev-parse", GitRepo.JobBranch));
    }

    [Fact]
    public async Task Review_sends_the_flag_and_the_summary()
    {
        using var repo = await GitRepo.CreateAsync();
        await repo.CommitAsync(GitRepo.JobBranch, "a.txt", "one\nTWO\nthree\n", "Shout two");
        var sent = await RunAsync(repo, Job(repo, "review"),
            Tool("flag", new { file = "a.txt", startLine = 2, endLine = 2, message = "Keep the case." }),
            Tool("post_summary", new { text = "One blocking flag." }));

        Assert.Equal("Succeeded", Final(sent).Status);
        var flag = Assert.Single(sent, message => message.Flag is not null).Flag;
        Assert.Equal(("a.txt", 2, "Keep the case."), (flag.File, flag.StartLine, flag.Message));
        Assert.Contains(sent, message => message.Note is { Kind: "summary", Text: "One blocking flag." });
    }

    [Fact]
    public async Task Review_in_a_bound_full_checkout_leaves_its_history_whole()
    {
        using var repo = await GitRepo.CreateAsync();
        // More commits on main than the job clone's fetch depth and its deepening reach together.
        const string Commit = @"commit refs/heads/main\ncommitter Test <test@localhost> 1700000000 +0000\ndata 4\nstep\n";
        var history = await ProcessRunner.RunAsync("sh", ["-c", $@"{{ printf '{Commit}from refs/heads/main^0\n\n'; for i in $(seq 400); do printf '{Commit}\n'; done; }} | git fast-import --quiet && git push -q origin main"],
            CancellationToken.None, workingDirectory: repo.Seed);
        Assert.True(history.Ok, history.Output);
        await repo.CommitAsync(GitRepo.JobBranch, "a.txt", "one\nTWO\nthree\n", "Shout two");
        var job = Job(repo, "review");
        job.LocalCheckoutPath = repo.Seed;
        var sent = await RunAsync(repo, job, Tool("post_summary", new { text = "Nothing blocks." }));

        Assert.Equal("Succeeded", Final(sent).Status);
        Assert.Equal("false", await repo.GitAsync("rev-parse", "--is-shallow-repository"));
        Assert.Equal("402", await repo.GitAsync("rev-list", "--count", "main"));
    }

    [Theory]
    [InlineData("security", "security")]
    [InlineData("test", "testing")]
    public async Task Qa_phases_report_findings_under_their_area(string phase, string area)
    {
        using var repo = await GitRepo.CreateAsync();
        await repo.CommitAsync(GitRepo.JobBranch, "a.txt", "secret=1\n", "Add a secret");
        var sent = await RunAsync(repo, Job(repo, phase),
            Tool("report_finding", new { title = "Leak", description = "A secret is committed.", severity = "High" }));

        Assert.Equal("Succeeded", Final(sent).Status);
        var finding = Assert.Single(sent, message => message.Finding is not null).Finding;
        Assert.Equal(("Leak", area, "High"), (finding.Title, finding.Area, finding.Severity));
    }

    [Fact]
    public async Task Merge_pushes_a_clean_merge_with_its_outcome()
    {
        using var repo = await GitRepo.CreateAsync();
        await repo.CommitAsync(GitRepo.JobBranch, "b.txt", "new\n", "Add b");
        var jobTip = await repo.RemoteGitAsync("rev-parse", GitRepo.JobBranch);
        var baseTip = await repo.RemoteGitAsync("rev-parse", "main");
        var job = Job(repo, "merge");
        job.MergeAdvancesBaseBranch = true;
        var status = Final(await RunAsync(repo, job));

        Assert.Equal("Succeeded", status.Status);
        Assert.Equal(await repo.RemoteGitAsync("rev-parse", "main"), status.MergeOutcome.MergedSha);
        Assert.Equal((baseTip, jobTip), (status.MergeOutcome.BaseShaBeforeMerge, status.MergeOutcome.MergedIntegrationSha));
        Assert.Equal($"{baseTip} {jobTip}", await repo.RemoteGitAsync("log", "-1", "--format=%P", "main"));
    }

    [Fact]
    public async Task Merge_hands_a_conflict_to_the_merge_agent()
    {
        using var repo = await GitRepo.CreateAsync();
        await repo.CommitAsync("main", "a.txt", "one\nbase\nthree\n", "Base edit");
        await repo.CommitAsync(GitRepo.JobBranch, "a.txt", "one\njob\nthree\n", "Job edit");
        var sent = await RunAsync(repo, Job(repo, "merge"),
            Tool("git_take_side", new { side = "theirs", path = "a.txt" }),
            Tool("git_add", new { path = "a.txt" }),
            Tool("git_commit", new { reason = "The job's wording supersedes the base edit." }));

        Assert.Equal("Succeeded", Final(sent).Status);
        Assert.Equal("one\njob\nthree", await repo.RemoteGitAsync("show", "main:a.txt"));
        Assert.Contains("supersedes", await repo.RemoteGitAsync("notes", "--ref=refs/notes/codon", "show", "main"));
    }

    [Fact]
    public async Task Revert_undoes_the_merge_on_the_base_branch()
    {
        using var repo = await GitRepo.CreateAsync();
        await repo.CommitAsync(GitRepo.JobBranch, "b.txt", "new\n", "Add b");
        await repo.GitAsync("checkout", "-q", "main");
        await repo.GitAsync("merge", "--no-ff", "-m", "Merge job", GitRepo.JobBranch);
        await repo.GitAsync("push", "-q", "origin", "main");
        var job = Job(repo, "revert");
        job.MergeSha = await repo.GitAsync("rev-parse", "HEAD");
        var sent = await RunAsync(repo, job);

        Assert.Equal("Succeeded", Final(sent).Status);
        Assert.StartsWith("Revert \"Merge job\"", await repo.RemoteGitAsync("log", "-1", "--format=%s", "main"));
        Assert.Equal("a.txt", await repo.RemoteGitAsync("ls-tree", "--name-only", "main"));
    }
}
