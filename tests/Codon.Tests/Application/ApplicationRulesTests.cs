/*
 * Checks application rules that need no storage. It covers access verdicts and how refusals
 * surface, how a job's model is chosen from override, project, instance and environment settings,
 * and how the instance settings catalog applies, clears, protects and rejects values. It also
 * checks when delivery views show waiting reasons and how a storage reclaim's outcome follows its
 * completion flags. Small local classes supply fixed policy answers, a reversible secret protector
 * and constant wait reasons.
 */
using System.Text.Json;
using Codon.Application.Abstractions;
using Codon.Application.Access;
using Codon.Application.Agents;
using Codon.Application.Delivery;
using Codon.Application.Diagnostics;
using Codon.Application.Instance;
using Codon.Application.Providers;
using Codon.Application.Security;
using Codon.Application.Storage;
using Codon.Contracts.Delivery;
using Codon.Contracts.Providers;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Instance;
using Codon.Domain.Storage;
using Microsoft.Extensions.Options;

namespace Codon.Tests.Application;

public class ApplicationRulesTests
{
    private static readonly ProjectId Project = new("acme/app");

    /// <summary>
    /// Answers only the two yes/no questions; the verdict and ensure calls in the tests build on
    /// these answers.
    /// </summary>
    private sealed class Policy(bool canAccess, bool exists) : IProjectAccessPolicy
    {
        public Task<bool> CanAccessAsync(ProjectId projectId, CancellationToken cancellationToken = default) => Task.FromResult(canAccess);
        public Task<bool> ProjectExistsAsync(ProjectId projectId, CancellationToken cancellationToken = default) => Task.FromResult(exists);
    }

    /// <summary>
    /// Reports Unavailable even though the project exists, a case the two yes/no answers cannot
    /// express.
    /// </summary>
    private sealed class UnavailablePolicy : IProjectAccessPolicy
    {
        public Task<bool> CanAccessAsync(ProjectId projectId, CancellationToken cancellationToken = default) => Task.FromResult(false);
        public Task<bool> ProjectExistsAsync(ProjectId projectId, CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<ProjectAccessVerdict> CheckAccessVerdictAsync(ProjectId projectId, CancellationToken cancellationToken = default) =>
            Task.FromResult(ProjectAccessVerdict.Unavailable);
    }

    [Theory]
    [InlineData(true, true, ProjectAccessVerdict.Granted, null)]
    [InlineData(false, true, ProjectAccessVerdict.Denied, typeof(AccessDeniedException))]
    [InlineData(false, false, ProjectAccessVerdict.Denied, typeof(NotFoundException))]
    public async Task Access_policy_gives_verdict_and_refuses_as_denied_or_unknown(bool canAccess, bool exists, ProjectAccessVerdict verdict, Type? refusal)
    {
        // Typed as the interface so the verdict and ensure calls are made through it. Row 3
        // traced: no access and no project gives Denied, yet the refusal is NotFoundException
        // rather than AccessDeniedException.
        IProjectAccessPolicy policy = new Policy(canAccess, exists);
        Assert.Equal(verdict, await policy.CheckAccessVerdictAsync(Project));
        var thrown = await Record.ExceptionAsync(() => policy.EnsureCanAccessAsync(Project));
        Assert.Equal(refusal, thrown?.GetType());
    }

    [Fact]
    public async Task Access_unavailable_is_a_not_found_result_instead_of_a_throw()
    {
        // An unavailable verdict comes back as a result whose Failure is NotFound rather than as a
        // thrown exception. A granted check returns null.
        Assert.Equal(GitCodeFailure.NotFound, (await new UnavailablePolicy().EnsureAccessAsync<int>(Project))!.Failure);
        Assert.Null(await new Policy(true, true).EnsureAccessAsync<int>(Project));
    }

    /// <summary>
    /// Rows 5 and 6 show the order: a Docs job takes the project's general model "p-model" ahead of
    /// the instance's "i-docs", and it falls to "i-docs" only when the project sets no model.
    /// </summary>
    [Theory]
    [InlineData(JobKind.Implement, JobPhase.Implementing, true, "p-model", true, "i-model", "override", "override")]
    [InlineData(JobKind.Implement, JobPhase.Implementing, true, "p-model", true, "i-model", null, "p-coder")]
    [InlineData(JobKind.Implement, JobPhase.Reviewing, true, null, false, null, null, "p-reviewer")]
    [InlineData(JobKind.Review, JobPhase.Implementing, true, null, false, null, null, "p-qa")]
    [InlineData(JobKind.Docs, JobPhase.Implementing, true, "p-model", true, null, null, "p-model")]
    [InlineData(JobKind.Docs, JobPhase.Implementing, false, null, true, "i-model", null, "i-docs")]
    [InlineData(JobKind.Build, JobPhase.Implementing, false, null, false, "i-model", null, "i-model")]
    [InlineData(JobKind.Implement, JobPhase.Implementing, false, null, false, null, null, "env")]
    public void Job_model_falls_from_override_to_project_to_instance_to_environment(
        JobKind kind, JobPhase phase, bool projectRoles, string? projectModel, bool instanceRoles, string? instanceModel, string? jobOverride, string expected)
    {
        // SetModel accepts null, which leaves that level unset so resolution falls through to the
        // next one.
        var project = ProjectSettings.Create(Project);
        project.SetModel(projectModel);
        if (projectRoles)
        {
            project.SetCoderModel("p-coder");
            project.SetReviewerModel("p-reviewer");
            project.SetQaModel("p-qa");
        }

        var instance = InstanceSettings.Create();
        instance.SetModel(instanceModel);
        if (instanceRoles)
        {
            instance.SetCoderModel("i-coder");
            instance.SetDocsModel("i-docs");
        }

        Assert.Equal(expected, RoleModelRouting.ResolveJob(kind, phase, project, instance, "env", jobOverride));
    }

    /// <summary>
    /// The reversible "enc:" prefix lets a test see which values went through protection. Unprotect
    /// strips exactly those four characters.
    /// </summary>
    private sealed class Protector : ISecretProtector
    {
        public string Protect(string plaintext) => "enc:" + plaintext;
        public string Unprotect(string ciphertext) => ciphertext[4..];
    }

    /// <summary>
    /// Every option group is left at its defaults, so a field's Default() reports those values, as
    /// the MaxAttempts check shows.
    /// </summary>
    private static InstanceSettingsCatalog Catalog() => new(
        Options.Create(new CopilotAgentOptions()), Options.Create(new DeliveryOptions()), Options.Create(new ReportToolOptions()),
        Options.Create(new TelemetryOptions()), Options.Create(new StorageOptions()), Options.Create(new RepositoryOptions()), new Protector());

    private static Dictionary<string, JsonElement> Values(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;

    [Fact]
    public void Catalog_applies_values_clears_blanks_and_protects_secrets()
    {
        var catalog = Catalog();
        var settings = InstanceSettings.Create();
        settings.SetBaseUrl("https://old.example");

        // A whitespace-only BaseUrl clears the stored value to null, the key is stored in
        // protected form, and a "hh:mm:ss" string is read as a TimeSpan.
        catalog.Apply(settings, Values("""{"MaxAttempts": 5, "BaseUrl": "  ", "ApiKey": "sk-1", "RetryDelay": "00:02:00"}"""));

        Assert.Equal(5, settings.MaxAttempts);
        Assert.Null(settings.BaseUrl);
        Assert.Equal("enc:sk-1", settings.ApiKey);
        Assert.Equal(TimeSpan.FromMinutes(2), settings.RetryDelay);
        Assert.True(catalog.Fields.Single(field => field.Name == "ApiKey").Secret);
        Assert.Equal(new DeliveryOptions().MaxAttempts, catalog.Fields.Single(field => field.Name == "MaxAttempts").Default());
    }

    /// <summary>
    /// An unknown name, text where a number belongs, and a number where a boolean belongs each
    /// throw DomainException.
    /// </summary>
    [Theory]
    [InlineData("""{"NoSuchSetting": 1}""")]
    [InlineData("""{"MaxAttempts": "five"}""")]
    [InlineData("""{"VisionEnabled": 1}""")]
    public void Catalog_refuses_unknown_names_and_wrong_types(string json) =>
        Assert.Throws<DomainException>(() => Catalog().Apply(InstanceSettings.Create(), Values(json)));

    /// <summary>
    /// Gives no-workers for every run and job, so any other kind in a view must come from the
    /// view's own rules.
    /// </summary>
    private sealed class Waits : IJobWaitReasons
    {
        public bool SetForRun(DevelopmentRunId runId, WaitingReason runReason, IReadOnlyDictionary<Guid, WaitingReason> jobReasons) => true;
        public void RemoveGone(IReadOnlyCollection<DevelopmentRunId> runningRuns) { }
        public WaitingReason RunReason(DevelopmentRunId runId) => WaitingReasons.NoWorkers();
        public WaitingReason JobReason(DevelopmentRunId runId, Guid jobId) => WaitingReasons.NoWorkers();
    }

    /// <summary>Stage and status as the host's store would load them; no domain method reaches these.</summary>
    private static void Load(object entity, string property, object value) =>
        entity.GetType().GetProperty(property)!.SetValue(entity, value);

    /// <summary>
    /// Row 1 traced: a run awaiting approval shows "awaiting-human" over the stub's no-workers, and
    /// the Waiting job shows "needs-review". A Running status hides every reason.
    /// </summary>
    [Theory]
    [InlineData(RunStage.AwaitingApproval, RunStatus.RetryScheduled, "awaiting-human", "needs-review", "no-workers")]
    [InlineData(RunStage.Developing, RunStatus.RateLimited, "no-workers", "needs-review", "no-workers")]
    [InlineData(RunStage.Developing, RunStatus.Running, null, null, null)]
    public void Waiting_reasons_show_only_while_a_run_retries(
        RunStage stage, RunStatus status, string? runKind, string? waitingJobKind, string? otherJobKind)
    {
        var run = DevelopmentRun.Create(Project, MilestoneId.New(), "main", "codon/m1", "alice");
        Load(run, nameof(DevelopmentRun.Stage), stage);
        Load(run, nameof(DevelopmentRun.Status), status);
        // Two merge jobs at indexes 0 and 1; only the first is set to Waiting, so the two job rows
        // can differ.
        var waiting = Job.CreateMilestoneMerge(Project, run.Id, 0);
        Load(waiting, nameof(Job.Status), JobStatus.Waiting);
        var other = Job.CreateMilestoneMerge(Project, run.Id, 1);

        var view = DeliveryViews.Build(run, [waiting, other], new Dictionary<WorkItemId, string>(), "M1", [], null,
            DateTimeOffset.UtcNow, "alice", new Waits());

        Assert.Equal(runKind, view.Waiting?.Kind);
        Assert.Equal(waitingJobKind, view.Jobs[0].Waiting?.Kind);
        Assert.Equal(otherJobKind, view.Jobs[1].Waiting?.Kind);
    }

    /// <summary>
    /// Only the all-skipped flag makes the outcome Refused. The test's name says a reclaim with
    /// every scope skipped counts as refused, and with neither flag set it still counts as
    /// Succeeded. CompletedAtUtc is set in every row.
    /// </summary>
    [Theory]
    [InlineData(true, false, StorageReclaimOutcome.Succeeded)]
    [InlineData(false, true, StorageReclaimOutcome.Refused)]
    [InlineData(false, false, StorageReclaimOutcome.Succeeded)]
    public void Reclaim_with_every_scope_skipped_counts_as_refused(bool allSucceeded, bool allSkipped, StorageReclaimOutcome outcome)
    {
        var reclaim = StorageReclaim.Start(Guid.NewGuid(), StorageTargetKind.Worker, "w1", Guid.NewGuid(), "alice", ["buildCache"]);
        reclaim.MarkCompleted(allSucceeded, allSkipped, 42, null);
        Assert.Equal(outcome, reclaim.Outcome);
        Assert.NotNull(reclaim.CompletedAtUtc);
    }
}
