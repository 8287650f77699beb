/*
 * Builds an in-process host for Application tests. Every command and query handler in the
 * Application assembly is registered and run through the real Dispatcher. Each interface a server
 * host would supply is resolved to a DispatchProxy fake. A fake either forwards to a
 * same-signature public member of JobHost itself or of one of the nested in-memory row stores, or,
 * given no target, records the call name in the shared Notices list. Tests seed or inspect the
 * public Rows lists and fields directly, set Allowed or Admin to steer access checks, and drive
 * behaviour through Send and Query.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Application.Delivery;
using Codon.Application.Diagnostics;
using Codon.Application.Providers;
using Codon.Application.Instance;
using Codon.Application.Notifications;
using Codon.Application.Planning;
using Codon.Application.Projects;
using Codon.Application.Realtime;
using Codon.Application.Security;
using Codon.Application.Storage;
using Codon.Contracts.Assistant;
using Codon.Contracts.Delivery;
using Codon.Contracts.Providers;
using Codon.Contracts.Storage;
using Codon.Domain.Assistant;
using Codon.Domain.Delivery;
using Codon.Domain.Diagnostics;
using Codon.Domain.Docs;
using Codon.Domain.Instance;
using Codon.Domain.Storage;
using Codon.Domain.Planning;
using Codon.Domain.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Codon.Tests.Application.Jobs;

/// <summary>
/// Test stand-in for a host interface: forwards each call to the target's public member of the same
/// name whose parameters accept the arguments; a call the target lacks throws NotSupportedException.
/// With no target it is a sink that records the call and returns a completed task.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Object whose public methods serve the interface's calls. When it is null, every call is
    /// recorded and answered with a default value.
    /// </summary>
    private object? _target;
    /// <summary>
    /// Assigned by Of right after Create, so it is only null between those two steps. The list is
    /// shared: JobHost passes its Notices list to every fake.
    /// </summary>
    private List<string> _calls = null!;

    /// <summary>
    /// DispatchProxy.Create needs a parameterless constructor, so the target and call list are set
    /// on the new instance afterwards. The proxy is cast back to Fake&lt;T&gt; to reach its private
    /// fields.
    /// </summary>
    public static T Of(object? target, List<string> calls)
    {
        T proxy = Create<T, Fake<T>>();
        var fake = (Fake<T>)(object)proxy;
        (fake._target, fake._calls) = (target, calls);
        return proxy;
    }

    /// <summary>
    /// Every interface call lands here, with the interface method and its boxed arguments.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var parameters = method!.GetParameters();
        // A target method qualifies when four things hold: the same name, a return type the
        // interface's return type can accept, the same parameter count, and each target parameter
        // type able to accept the interface's parameter type. That is why Repo.GetAsync(object
        // key, ...) can serve a typed GetAsync(WorkItemId, ...). It is also why JobHost's
        // GetAsync(string, ct) and GetAsync(ct) serve different interfaces without clashing. Only
        // public methods are searched, and the first match wins.
        var impl = _target?.GetType().GetMethods().FirstOrDefault(m => m.Name == method.Name
            && method.ReturnType.IsAssignableFrom(m.ReturnType) && m.GetParameters().Length == parameters.Length
            && m.GetParameters().Zip(parameters).All(p => p.First.ParameterType.IsAssignableFrom(p.Second.ParameterType)));
        if (impl is not null)
        {
            // Reflection wraps exceptions thrown by the target. The inner exception is rethrown
            // with its original stack trace, so tests see the handler's real exception type.
            try { return impl.Invoke(_target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException!); }
        }
        // A target exists but has no matching member. Failing loudly here shows which interface
        // member a test double still lacks.
        if (_target is not null) throw new NotSupportedException($"{typeof(T).Name}.{method.Name}");
        // Locked because handlers may call fakes concurrently, and all fakes append to the same
        // list.
        lock (_calls) _calls.Add(method.Name);
        var type = method.ReturnType;
        // A plain Task is answered with an already completed task, so awaiting a sink never
        // blocks.
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            // For Task<X>, X's default is built: for example, Task<bool> yields false and
            // Task<int> yields 0. Reference types yield null.
            var value = type.GenericTypeArguments[0].IsValueType ? Activator.CreateInstance(type.GenericTypeArguments[0]) : null;
            // Task.FromResult must be closed over X at runtime, because X is only known from the
            // reflected return type.
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GenericTypeArguments[0]).Invoke(null, [value]);
        }
        // A synchronous call returns the value type's default, or null for references and void.
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

/// <summary>In-memory rows of one aggregate, looked up by id and project.</summary>
public class Repo<T>(Func<T, object> id, Func<T, string>? text = null) where T : class
{
    /// <summary>
    /// Public so tests can seed and assert rows directly. Order is insertion order, which the
    /// Last/First lookups in subclasses rely on.
    /// </summary>
    public readonly List<T> Rows = [];

    /// <summary>
    /// Compares with object.Equals on the selected id, so the key must be the same kind of value
    /// the selector returns. When nothing matches, null is returned despite the non-nullable
    /// signature.
    /// </summary>
    public Task<T> GetAsync(object key, CancellationToken ct) => Task.FromResult(Rows.FirstOrDefault(r => id(r).Equals(key))!);
    public Task<IReadOnlyList<T>> ListAsync(CancellationToken ct) => List(_ => true);
    /// <summary>
    /// Only rows implementing IProjectScoped can match. Other row types always yield an empty list.
    /// </summary>
    public Task<IReadOnlyList<T>> ListByProjectAsync(ProjectId projectId, CancellationToken ct) =>
        List(r => r is IProjectScoped s && s.ProjectId == projectId);
    /// <summary>
    /// Case-insensitive substring match over the text selector. A store built without one throws
    /// when searched.
    /// </summary>
    public Task<IReadOnlyList<T>> SearchAsync(IReadOnlyCollection<ProjectId> projectIds, string term, int limit, CancellationToken ct) =>
        List(r => r is IProjectScoped s && projectIds.Contains(s.ProjectId) && text!(r).Contains(term, StringComparison.OrdinalIgnoreCase));
    public void Add(T row) => Rows.Add(row);
    public void Remove(T row) => Rows.Remove(row);
    /// <summary>
    /// Matches are copied into a new list, so later Add or Remove calls do not change a result
    /// already handed out.
    /// </summary>
    protected Task<IReadOnlyList<T>> List(Func<T, bool> where) => Task.FromResult<IReadOnlyList<T>>([.. Rows.Where(where)]);
}

/// <summary>
/// The host side of the Application: every handler of the Application assembly registered under its
/// closed ICommandHandler/IQueryHandler interface, the Application's own services, and in-memory fakes
/// for the interfaces a server host hands in. Commands and queries go through the real Dispatcher.
/// </summary>
public sealed class JobHost
{
    /// <summary>
    /// The single project id that StartRunAsync and most tests use.
    /// </summary>
    public static readonly ProjectId Project = new("acme/app");

    public readonly IDispatcher Dispatcher;
    public readonly IServiceProvider Services;
    /// <summary>
    /// Shared log of calls answered by target-less fakes, one method name per call in call order.
    /// Tests assert against it to see side effects such as signals or notifications.
    /// </summary>
    public readonly List<string> Notices = [];
    /// <summary>
    /// Read on every access or admin check, so a test can flip them between commands.
    /// </summary>
    public bool Allowed = true, Admin = true;

    public readonly WorkItemRows WorkItems = new();
    public readonly MilestoneRows Milestones = new();
    public readonly RunRows Runs = new();
    public readonly RollbackRows Rollbacks = new();
    public readonly DocRows DocPages = new();
    /// <summary>
    /// Assigned in the constructor because it needs WorkItems, which a field initializer cannot
    /// reference.
    /// </summary>
    public readonly JobRows Jobs;
    public readonly ApprovalRows Approvals = new();
    public readonly EventRows Events = new();
    public readonly ReviewRows Reviews = new();
    public readonly SettingsRows Settings = new();
    public readonly GitFake Git = new();
    public readonly WorkerRows Workers = new();
    public readonly TokenRows WorkerTokens = new();
    public readonly VariableRows Variables = new();
    public readonly ReasonRows Reasons = new();
    public readonly ConversationRows Conversations = new();
    /// <summary>
    /// Assigned in the constructor because it needs Conversations.
    /// </summary>
    public readonly MessageRows Messages;
    public readonly AgentRunRows AgentRuns = new();
    public readonly StorageFake Storage = new();
    public readonly Dictionary<string, DateTimeOffset> Cleared = [];
    public readonly Dictionary<string, IReadOnlyCollection<string>> Muted = [];

    private readonly ServiceCollection _services = new();

    public JobHost()
    {
        // Jobs and Messages must exist before the Add calls below capture them as fake targets.
        Jobs = new(WorkItems);
        Messages = new(Conversations);
        var application = typeof(Dispatcher).Assembly;
        // Open generic classes are skipped because they cannot be registered under a closed
        // interface.
        foreach (var type in application.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }))
        {
            // A class implementing several handler interfaces gets one registration per interface,
            // each creating a fresh instance.
            foreach (var contract in type.GetInterfaces().Where(i => i.IsGenericType
                && (i.GetGenericTypeDefinition() == typeof(ICommandHandler<,>) || i.GetGenericTypeDefinition() == typeof(IQueryHandler<,>))))
            {
                _services.AddTransient(contract, type);
            }
        }
        // All loggers discard their output.
        _services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        // The report tool option is switched on so handlers that check it take their enabled path.
        _services.AddOptions().AddHttpClient().Configure<ReportToolOptions>(o => o.Enabled = true);
        // These real Application services are singletons. They share one instance for the life of
        // the host, together with any state they hold.
        _services.AddSingleton<AppNotificationComposer>().AddSingleton<RunCredentials>().AddSingleton<RepositoryReadService>()
            .AddSingleton<InstanceSettingsCatalog>().AddSingleton<StorageReclaimGate>()
            .AddSingleton<IRepositoryReadCache, BoundedRepositoryReadCache>()
            .AddSingleton<TriageToolReportService>().AddSingleton<AssistantToolReportAccessGuard>()
            .AddSingleton<IAgentExecutionContext, AgentExecutionContext>().AddSingleton<ProjectOverviewStateBuilder>()
            .AddSingleton<IHostUsageClient, HostUsageClient>()
            .AddSingleton<IInstanceSettingsAccessor, InstanceSettingsAccessor>();

        // JobHost itself serves identity, access, unit of work, users, presence, wait reasons and
        // secrets through its public members.
        Add<ICurrentUser>(this);
        Add<IProjectAccessPolicy>(this);
        Add<IPlatformAdminPolicy>(this);
        Add<IUnitOfWork>(this);
        Add<IUserDirectory>(this);
        Add<IRuntimePresence>(this);
        Add<IJobWaitReasons>(this);
        Add<ISecretProtector>(this);
        Add<IInstanceSettingsRepository>(this);
        // Repository fakes forward to the row stores, so data written by handlers shows up in the
        // public fields.
        Add<IWorkItemRepository>(WorkItems);
        Add<IMilestoneRepository>(Milestones);
        Add<IDevelopmentRunRepository>(Runs);
        Add<IRunRollbackRepository>(Rollbacks);
        Add<IDocPageRepository>(DocPages);
        Add<IJobRepository>(Jobs);
        Add<IJobApprovalRepository>(Approvals);
        Add<IJobEventLog>(Events);
        Add<IJobReviewRepository>(Reviews);
        Add<IProjectSettingsRepository>(Settings);
        Add<IGitCodeReader>(Git.Reader);
        Add<IGitCodeWriter>(Git);
        Add<IGitRepositoryBrowser>(Git);
        Add<IWorkerNodeRepository>(Workers);
        Add<IWorkerTokenRepository>(WorkerTokens);
        // This store, like the tool report store below, has no field on the host, so tests can
        // only reach its rows through handlers.
        Add<IDeviceTokenRepository>(new Repo<DeviceToken>(t => t.Id));
        Add<IWorkerTokenGenerator>(this);
        Add<IProjectVariableRepository>(Variables);
        Add<ICommitReasonRepository>(Reasons);
        Add<IConversationRepository>(Conversations);
        Add<IChatMessageRepository>(Messages);
        Add<IAgentRunRepository>(AgentRuns);
        Add<IRunEventLog>(this);
        // A null target makes a sink: calls are recorded in Notices and return completed tasks or
        // defaults.
        Add<IRunEventPublisher>(null);
        Add<IAgentRunSignal>(null);
        Add<IAgentRunCanceller>(null);
        Add<IAssistantQuestionCoordinator>(null);
        Add<IToolReportRepository>(new Repo<ToolReport>(r => r.Id));
        Add<IProjectAccessChecker>(this);
        Add<IGitProviderFactory>(this);
        Add<INotificationAcknowledgementRepository>(this);
        Add<INotificationMutedKindRepository>(this);
        Add<INotificationFeed>(this);
        Add<IStorageInventory>(Storage);
        Add<IWorkerReclaimChannel>(Storage);
        Add<IStorageReclaimRepository>(Storage.Reclaims);
        Add<IProjectEraser>(null);
        Add<IRealtimeNotifier>(null);
        Add<IWorkerEviction>(null);
        Add<IWorkerApprovalReplySignaller>(null);
        Add<IWorkerJobSignaller>(null);
        Add<IDeviceRuntimeNoticeSignaller>(null);
        Add<IRunCredentialIssuer>(null);
        // Registrations made after this point are not seen, so every Add must come first.
        Services = _services.BuildServiceProvider();
        // Send and Query go through this dispatcher, which resolves handlers from the provider
        // above.
        Dispatcher = new Dispatcher(Services);
    }

    public Task<TResult> Send<TResult>(ICommand<TResult> command) => Dispatcher.SendAsync(command);
    public Task<TResult> Query<TResult>(IQuery<TResult> query) => Dispatcher.QueryAsync(query);

    /// <summary>Plans a milestone "Login flow" with the work items Form and Session and starts its development.</summary>
    public async Task<DevelopmentRun> StartRunAsync()
    {
        // The command's result is wrapped into a MilestoneId so the work items can be assigned to
        // it.
        var milestone = new MilestoneId(await Send(new CreateMilestoneCommand(Project, "Login flow", null, null, null, null, [])));
        foreach (var title in new[] { "Form", "Session" })
        {
            // Each item is created with an empty description, Task type and no priority, then
            // linked to the milestone. The result is two items in the run's scope.
            var item = await Send(new CreateWorkItemCommand(Project, title, "", WorkItemType.Task, Priority.None));
            await Send(new AssignWorkItemToMilestoneCommand(new WorkItemId(item), milestone));
        }
        var run = await Send(new StartMilestoneDevelopmentCommand(Project, milestone));
        // Single throws unless exactly one stored run carries the returned id. The start handler
        // must therefore have added it through the run repository fake.
        return Runs.Rows.Single(r => r.Id.Value == run);
    }

    /// <summary>
    /// Registered as a singleton factory, so the proxy is built on first resolve and reused
    /// afterwards. Every fake logs to Notices.
    /// </summary>
    private void Add<TContract>(object? target) where TContract : class =>
        _services.AddSingleton(_ => Fake<TContract>.Of(target, Notices));

    // Access, identity, unit of work, users, presence, secrets and the stored instance settings.
    public string ExternalId { get; set; } = "alice";
    /// <summary>
    /// Every caller counts as signed in. Identity differs only through ExternalId.
    /// </summary>
    public bool IsAuthenticated => true;
    public Task<bool> CanAccessAsync(ProjectId projectId, CancellationToken ct) => Task.FromResult(Allowed);
    public Task<ProjectAccessVerdict> CheckAccessVerdictAsync(ProjectId projectId, CancellationToken ct) =>
        Task.FromResult(Allowed ? ProjectAccessVerdict.Granted : ProjectAccessVerdict.Denied);
    public Task<bool> ProjectExistsAsync(ProjectId projectId, CancellationToken ct) => Task.FromResult(true);
    public Task<bool> CanUserAccessAsync(string userExternalId, ProjectId projectId, CancellationToken ct) => Task.FromResult(Allowed);
    public Task<bool> IsAdminAsync(CancellationToken ct) => Task.FromResult(Admin);
    /// <summary>
    /// Nothing is buffered: handlers write straight into the row stores, so saving only reports one
    /// change.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken ct) => Task.FromResult(1);
    /// <summary>
    /// Serves the user directory. The requested id is repeated for the first two arguments.
    /// </summary>
    public Task<ChatAuthor> GetAsync(string externalId, CancellationToken ct) => Task.FromResult(new ChatAuthor(externalId, externalId, null));
    public Task<IReadOnlyCollection<WorkerPresence>> ListAsync(CancellationToken ct) => Task.FromResult<IReadOnlyCollection<WorkerPresence>>([]);
    /// <summary>
    /// Both wait-reason lookups return null.
    /// </summary>
    public WaitingReason RunReason(DevelopmentRunId runId) => null!;
    public WaitingReason JobReason(DevelopmentRunId runId, Guid jobId) => null!;
    /// <summary>
    /// Reversible marker instead of encryption: Protect("s3cret") gives "enc:s3cret".
    /// </summary>
    public string Protect(string plaintext) => "enc:" + plaintext;
    /// <summary>
    /// Drops the first four characters without checking them: "enc:s3cret" gives "s3cret". Input
    /// shorter than four characters throws.
    /// </summary>
    public string Unprotect(string ciphertext) => ciphertext["enc:".Length..];
    public Task<IReadOnlyList<RunEvent>> ListDetailByRunsAsync(IReadOnlyCollection<AgentRunId> runIds, CancellationToken ct) => Task.FromResult<IReadOnlyList<RunEvent>>([]);
    /// <summary>
    /// Each call returns a new proxy over Git. A provider member that GitFake lacks throws
    /// NotSupportedException.
    /// </summary>
    public IGitProvider Resolve() => Fake<IGitProvider>.Of(Git, Notices);
    public Task AcknowledgeAsync(string userId, IEnumerable<string> families, DateTimeOffset clearedAt, CancellationToken ct)
    {
        // A family acknowledged again is overwritten with the later time.
        foreach (var family in families) Cleared[family] = clearedAt;
        return Task.CompletedTask;
    }
    public Task PruneAsync(string userId, int keep, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// A fixed pair of families, whatever the user.
    /// </summary>
    public Task<IReadOnlyCollection<string>> ClearableFamiliesAsync(CancellationToken ct) => Task.FromResult<IReadOnlyCollection<string>>(["job-failed", "run-needs-human"]);
    /// <summary>
    /// Replaces the user's muted kinds. FromResult of the assignment is just a way to return a
    /// completed task.
    /// </summary>
    public Task SetForUserAsync(string userId, IReadOnlyCollection<string> kinds, CancellationToken ct) => Task.FromResult(Muted[userId] = kinds);
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes.
    /// </summary>
    public string NewSecret() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Tokens stored with TokenHash "hash:" plus a secret can be found through
    /// TokenRows.GetByHashAsync.
    /// </summary>
    public string Hash(string secret) => "hash:" + secret;
    /// <summary>
    /// Stays null until a test or handler calls Add. GetAsync then returns it as is.
    /// </summary>
    public InstanceSettings? Instance;
    public Task<InstanceSettings> GetAsync(CancellationToken ct) => Task.FromResult(Instance!);
    public void Add(InstanceSettings settings) => Instance = settings;

    /// <summary>
    /// Runs are keyed by their id. Every "latest" or "active" lookup takes the last matching row in
    /// insertion order, not by any timestamp.
    /// </summary>
    public sealed class RunRows() : Repo<DevelopmentRun>(r => r.Id)
    {
        public Task<DevelopmentRun?> GetLatestByMilestoneAsync(MilestoneId id, CancellationToken ct) =>
            Task.FromResult(Rows.LastOrDefault(r => r.MilestoneId == id));
        public Task<DevelopmentRun?> GetActiveByMilestoneAsync(MilestoneId id, CancellationToken ct) =>
            Task.FromResult(Rows.LastOrDefault(r => r.MilestoneId == id && !r.IsFinished));
        public Task<DevelopmentRun?> GetLatestByProjectAsync(ProjectId projectId, CancellationToken ct) =>
            Task.FromResult(Rows.LastOrDefault(r => r.ProjectId == projectId));
        public Task<IReadOnlyList<DevelopmentRun>> ListActiveAsync(CancellationToken ct) => List(r => !r.IsFinished);
        /// <summary>
        /// Groups by project and keeps each group's last row. Requested projects without runs are
        /// left out of the result.
        /// </summary>
        public Task<IReadOnlyList<DevelopmentRun>> ListLatestByProjectsAsync(IReadOnlyCollection<ProjectId> projectIds, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<DevelopmentRun>>([.. Rows.Where(r => projectIds.Contains(r.ProjectId)).GroupBy(r => r.ProjectId).Select(g => g.Last())]);
        /// <summary>
        /// No run ever has a local credential here.
        /// </summary>
        public Task<RunLocalCredential?> GetLocalCredentialAsync(DevelopmentRunId id, CancellationToken ct) => Task.FromResult<RunLocalCredential?>(null);
    }

    /// <summary>
    /// Keyed by run id, so GetByRunAsync is the base id lookup and returns the first record for
    /// that run.
    /// </summary>
    public sealed class RollbackRows() : Repo<RunRollbackRecord>(r => r.RunId)
    {
        public Task<RunRollbackRecord> GetByRunAsync(DevelopmentRunId runId, CancellationToken ct) => GetAsync(runId, ct);
        public Task<IReadOnlyList<RunRollbackRecord>> ListByRunIdsAsync(IReadOnlyCollection<DevelopmentRunId> runIds, CancellationToken ct) =>
            List(r => runIds.Contains(r.RunId));
    }

    public sealed class DocRows() : Repo<DocPage>(p => p.Id)
    {
        /// <summary>
        /// Exact, case-sensitive slug match inside the given project.
        /// </summary>
        public Task<DocPage> FindBySlugAsync(ProjectId projectId, string slug, CancellationToken ct) =>
            Task.FromResult(Rows.FirstOrDefault(p => p.ProjectId == projectId && p.Slug == slug)!);
    }

    /// <summary>
    /// Search text is title and description joined by a space, so a term can match either one.
    /// </summary>
    public sealed class WorkItemRows() : Repo<WorkItem>(w => w.Id, w => w.Title + " " + w.Description)
    {
        /// <summary>
        /// Items without a milestone never match.
        /// </summary>
        public Task<IReadOnlyList<WorkItem>> ListByMilestoneIdsAsync(IReadOnlyCollection<MilestoneId> ids, CancellationToken ct) =>
            List(w => w.MilestoneId is { } m && ids.Contains(m));
    }

    public sealed class MilestoneRows() : Repo<Milestone>(m => m.Id, m => m.Title)
    {
        public Task<IReadOnlyList<Milestone>> ListByIdsAsync(IReadOnlyCollection<MilestoneId> ids, CancellationToken ct) => List(m => ids.Contains(m.Id));
    }

    public sealed class SettingsRows() : Repo<ProjectSettings>(s => s.ProjectId)
    {
        public Task<IReadOnlyList<ProjectSettings>> ListByProjectIdsAsync(IReadOnlyCollection<ProjectId> ids, CancellationToken ct) => List(s => ids.Contains(s.ProjectId));
    }

    /// <summary>
    /// Keeps a reference to the work item store because job search matches on work item titles.
    /// </summary>
    public sealed class JobRows(WorkItemRows items) : Repo<Job>(j => j.Id)
    {
        public Task<IReadOnlyList<Job>> ListByRunIdsAsync(IReadOnlyCollection<DevelopmentRunId> runIds, CancellationToken ct) => List(j => runIds.Contains(j.RunId));
        /// <summary>
        /// A job matches when the title of its work item contains the term, ignoring case. Jobs
        /// with no work item carry an empty title, which only an empty term matches.
        /// </summary>
        public Task<IReadOnlyList<JobSearchMatch>> SearchAsync(IReadOnlyCollection<ProjectId> projectIds, string term, int limit, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<JobSearchMatch>>([.. Rows.Where(j => projectIds.Contains(j.ProjectId))
                .Select(j => new JobSearchMatch(j, items.Rows.FirstOrDefault(w => w.Id == j.WorkItemId)?.Title ?? ""))
                .Where(m => m.WorkItemTitle.Contains(term, StringComparison.OrdinalIgnoreCase))]);
        /// <summary>
        /// Tokens spent per work item, filled by tests. SumTokensByWorkItemAsync reports only items
        /// present here.
        /// </summary>
        public readonly Dictionary<WorkItemId, long> Spent = [];
        public Task<IReadOnlyList<Job>> ListByRunAsync(DevelopmentRunId runId, CancellationToken ct) => List(j => j.RunId == runId);
        public Task<IReadOnlyList<Job>> ListActiveByWorkerAsync(WorkerNodeId workerId, CancellationToken ct) =>
            List(j => j.AssignedWorkerId == workerId && !j.IsFinished);
        /// <summary>
        /// Yields one entry per matching job, with that item's Spent value and zero as the third
        /// argument. Two jobs on one work item both report the same total.
        /// </summary>
        public Task<IReadOnlyList<RunJobTokenTotal>> SumTokensByWorkItemAsync(DevelopmentRunId runId, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<RunJobTokenTotal>>([.. Rows.Where(j => j.RunId == runId && j.WorkItemId is { } w && Spent.ContainsKey(w))
                .Select(j => new RunJobTokenTotal(j.WorkItemId, Spent[j.WorkItemId!.Value], 0))]);
        public Task<IReadOnlyList<RunJobKindTokenTotal>> SumTokensByKindAsync(DevelopmentRunId runId, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<RunJobKindTokenTotal>>([]);
    }

    public sealed class WorkerRows() : Repo<WorkerNode>(w => w.Id)
    {
        public Task<WorkerNode> GetByTokenAsync(WorkerTokenId tokenId, CancellationToken ct) => Task.FromResult(Rows.FirstOrDefault(w => w.TokenId == tokenId)!);
    }

    public sealed class ConversationRows() : Repo<Conversation>(c => c.Id, c => c.Title ?? "")
    {
        public Task<Conversation> GetByProjectAsync(ProjectId projectId, CancellationToken ct) => Task.FromResult(Rows.FirstOrDefault(c => c.ProjectId == projectId)!);
    }

    public sealed class MessageRows(ConversationRows conversations) : Repo<ChatMessage>(m => m.Id)
    {
        public Task<IReadOnlyList<ChatMessage>> ListByConversationAsync(ConversationId id, CancellationToken ct) => List(m => m.ConversationId == id);
        /// <summary>
        /// Returns 0 for a conversation with no messages. Otherwise it returns the highest Seq
        /// across every stored message, plus one. Example: A holds 0 and 1 while B holds 5, so A's
        /// next is 6.
        /// </summary>
        public Task<long> NextSequenceAsync(ConversationId id, CancellationToken ct) => Task.FromResult(Rows.Count(m => m.ConversationId == id) == 0 ? 0L : Rows.Max(m => m.Seq) + 1);
        /// <summary>
        /// Messages whose conversation is not stored are dropped, as are those outside the given
        /// projects.
        /// </summary>
        public Task<IReadOnlyList<ChatMessageMatch>> SearchAsync(IReadOnlyCollection<ProjectId> projectIds, string term, int limit, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<ChatMessageMatch>>([.. Rows.Where(m => m.Content.Contains(term, StringComparison.OrdinalIgnoreCase))
                .Select(m => new ChatMessageMatch(m.ConversationId, conversations.Rows.FirstOrDefault(c => c.Id == m.ConversationId)!, m.Content))
                .Where(m => m.Conversation is not null && projectIds.Contains(m.Conversation.ProjectId))]);
        /// <summary>
        /// Keeps messages up to and including seq. FromResult of the removed count only serves as a
        /// completed task.
        /// </summary>
        public Task RemoveAfterAsync(ConversationId id, long seq, CancellationToken ct) => Task.FromResult(Rows.RemoveAll(m => m.ConversationId == id && m.Seq > seq));
    }

    public sealed class AgentRunRows() : Repo<AgentRun>(r => r.Id)
    {
        /// <summary>
        /// Active means queued or running. The first such run wins if several exist.
        /// </summary>
        public Task<AgentRun> GetActiveAsync(ConversationId id, CancellationToken ct) =>
            Task.FromResult(Rows.FirstOrDefault(r => r.ConversationId == id && r.Status is AgentRunStatus.Queued or AgentRunStatus.Running)!);
        /// <summary>
        /// Ended is any status other than queued or running.
        /// </summary>
        public Task<IReadOnlyList<AgentRun>> ListEndedByConversationAsync(ConversationId id, CancellationToken ct) =>
            List(r => r.ConversationId == id && r.Status is not (AgentRunStatus.Queued or AgentRunStatus.Running));
    }

    public sealed class TokenRows() : Repo<WorkerToken>(t => t.Id)
    {
        public Task<WorkerToken> GetByHashAsync(string hash, CancellationToken ct) => Task.FromResult(Rows.FirstOrDefault(t => t.TokenHash == hash)!);
    }

    /// <summary>
    /// Keyed by variable key alone. The base GetAsync(key, ct) can therefore return another
    /// project's variable with the same key.
    /// </summary>
    public sealed class VariableRows() : Repo<ProjectVariable>(v => v.Key)
    {
        /// <summary>
        /// The project-aware overload. Fake picks it for three-argument calls.
        /// </summary>
        public Task<ProjectVariable> GetAsync(ProjectId projectId, string key, CancellationToken ct) =>
            Task.FromResult(Rows.FirstOrDefault(v => v.ProjectId == projectId && v.Key == key)!);
    }

    public sealed class ReasonRows() : Repo<CommitReason>(r => r.Id)
    {
        public Task<IReadOnlyList<CommitReason>> ListForPathAsync(ProjectId projectId, string path, CancellationToken ct) =>
            List(r => r.ProjectId == projectId && r.Path == path);
    }

    public sealed class ApprovalRows() : Repo<JobApproval>(a => a.Id)
    {
        public Task<JobApproval> GetByRequestAsync(JobId jobId, string requestId, CancellationToken ct) =>
            Task.FromResult(Rows.FirstOrDefault(a => a.JobId == jobId && a.RequestId == requestId)!);
        public Task<IReadOnlyList<JobApproval>> ListByJobAsync(JobId jobId, CancellationToken ct) => List(a => a.JobId == jobId);
        /// <summary>
        /// Returns true only while a pending approval with that id is stored. The row itself is
        /// left as it is.
        /// </summary>
        public Task<bool> TryDecideAsync(JobApprovalId id, bool approved, string decidedBy, CancellationToken ct) =>
            Task.FromResult(Rows.Any(a => a.Id == id && a.IsPending));
        public Task<IReadOnlySet<JobId>> FindPendingJobIdsAsync(IReadOnlyCollection<JobId> jobIds, CancellationToken ct) =>
            Task.FromResult<IReadOnlySet<JobId>>(Rows.Where(a => a.IsPending && jobIds.Contains(a.JobId)).Select(a => a.JobId).ToHashSet());
        public Task<IReadOnlyList<JobApproval>> ExpirePendingByJobAsync(JobId jobId, CancellationToken ct)
        {
            // Materialised before expiring. Expire changes IsPending, so a lazy query would come
            // back empty afterwards.
            var pending = Rows.Where(a => a.JobId == jobId && a.IsPending).ToList();
            pending.ForEach(a => a.Expire());
            return Task.FromResult<IReadOnlyList<JobApproval>>(pending);
        }
    }

    public sealed class EventRows() : Repo<JobEvent>(e => e.Id)
    {
        public Task<JobEvent> AppendAsync(JobId jobId, string kind, string? text, string? data, CancellationToken ct)
        {
            // Seq is the store's total count plus one, shared by all jobs. Two events on job A
            // then one on B gives B's event seq 3.
            Rows.Add(JobEvent.Create(jobId, Rows.Count + 1, kind, text, data));
            return Task.FromResult(Rows[^1]);
        }
        public Task<IReadOnlyList<JobEvent>> ListSinceAsync(JobId jobId, long afterSeq, int limit, CancellationToken ct) =>
            List(e => e.JobId == jobId && e.Seq > afterSeq);
        /// <summary>
        /// Newest first by insertion. The limit applies to all requested jobs together, not per
        /// job.
        /// </summary>
        public Task<IReadOnlyList<JobEvent>> ListRecentByJobIdsAsync(IReadOnlyCollection<JobId> jobIds, int limit, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<JobEvent>>([.. Rows.Where(e => jobIds.Contains(e.JobId)).Reverse().Take(limit)]);
        /// <summary>
        /// Returns every "status" event of the requested jobs in insertion order.
        /// </summary>
        public Task<IReadOnlyList<JobEvent>> ListLatestStatusAsync(IReadOnlyCollection<JobId> jobIds, CancellationToken ct) =>
            List(e => jobIds.Contains(e.JobId) && e.Kind == "status");
    }

    public sealed class ReviewRows() : Repo<JobReviewEntry>(e => e.Id)
    {
        public Task<IReadOnlyList<JobReviewEntry>> ListByJobAsync(JobId jobId, CancellationToken ct) => List(e => e.JobId == jobId);
    }

    /// <summary>One repository: branches, commits by sha with their parents and changed files, and file texts.</summary>
    public sealed class GitFake
    {
        /// <summary>
        /// Each created branch with the ref it came from. Refs is not updated, so the new name does
        /// not resolve.
        /// </summary>
        public readonly List<(string Name, string From)> Branches = [];
        /// <summary>
        /// main starts at the all-zero sha. Commit moves it forward.
        /// </summary>
        public readonly Dictionary<string, string> Refs = new() { ["main"] = Sha('0') };
        public readonly Dictionary<string, (GitCommitDetail Commit, GitFileDiff[] Files)> Commits = [];
        public readonly Dictionary<string, string> Files = [];
        public readonly List<GitBlameHunk> Blame = [];
        public readonly List<GitTreeEntry> Tree = [];
        public readonly List<ExternalProject> Projects = [];
        public string Type => "in-memory";
        public readonly GitReader Reader;

        public GitFake() => Reader = new(this);

        /// <summary>
        /// Builds a 40-character sha by repeating one character: Sha('a') is forty a's.
        /// </summary>
        public static string Sha(char c) => new(c, 40);

        /// <summary>
        /// Commit('b', "Fix", 'a', "x.cs") stores Sha('b') with parent Sha('a') and one modified
        /// x.cs whose patch is "+Fix". It then points main at Sha('b').
        /// </summary>
        public void Commit(char sha, string title, char? parent, params string[] paths)
        {
            Commits[Sha(sha)] = (new(Sha(sha), title, "bob", null, parent is { } p ? [Sha(p)] : []),
                [.. paths.Select(path => new GitFileDiff(path, null, "modified", false, $"+{title}", false))]);
            Refs["main"] = Sha(sha);
        }

        public Task<IReadOnlyList<ExternalProject>> ListProjectsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<ExternalProject>>(Projects);
        public Task<ExternalProject> GetProjectAsync(string projectId, CancellationToken ct) => Task.FromResult(Projects.FirstOrDefault(p => p.ExternalId == projectId)!);
        /// <summary>
        /// Ignores the reference: every ref sees the same file texts. Missing paths yield a
        /// NotFound result.
        /// </summary>
        public Task<GitCodeResult<GitFile>> ReadFileAsync(string projectId, string reference, string path, CancellationToken ct) =>
            Task.FromResult(Files.TryGetValue(path, out var text) ? GitCodeResults.FromValue(new GitFile(path, reference, text, false)) : GitCodeResults.Fail<GitFile>(GitCodeFailure.NotFound));
        /// <summary>
        /// Records the request only. No ref is created.
        /// </summary>
        public Task CreateBranchAsync(string projectId, string branch, string fromRef, CancellationToken ct)
        {
            Branches.Add((branch, fromRef));
            return Task.CompletedTask;
        }
        public Task<GitCodeResult<string>> ResolveRefAsync(string projectId, string reference, CancellationToken ct) =>
            Task.FromResult(Refs.TryGetValue(reference, out var sha) ? GitCodeResults.FromValue(sha) : GitCodeResults.Fail<string>(GitCodeFailure.NotFound));
        public Task<GitCodeResult<GitCommitDetail>> GetCommitAsync(string projectId, string reference, CancellationToken ct) =>
            Task.FromResult(Commits.TryGetValue(reference, out var c) ? GitCodeResults.FromValue(c.Commit) : GitCodeResults.Fail<GitCommitDetail>(GitCodeFailure.NotFound));
        /// <summary>
        /// Indexes the dictionary directly, so an unknown commit sha throws KeyNotFoundException
        /// instead of returning a failure.
        /// </summary>
        public Task<GitCodeResult<IReadOnlyList<GitFileDiff>>> GetCommitDiffsAsync(string projectId, string commit, CancellationToken ct) =>
            Task.FromResult(GitCodeResults.FromValue<IReadOnlyList<GitFileDiff>>(Commits[commit].Files));
        /// <summary>
        /// Takes shas, not branch names: a name like "main" is not looked up in Refs.
        /// </summary>
        public Task<GitCodeResult<IReadOnlyList<GitFileDiff>>> CompareRefsAsync(string projectId, string from, string to, CancellationToken ct)
        {
            var files = new List<GitFileDiff>();
            // Walks first parents from `to` until it reaches `from` or an unknown sha. A root
            // commit falls back to `from`, which ends the loop. Example: a, then b on a, then c on
            // b; comparing a to c collects c's files, then b's.
            for (var sha = to; sha != from && Commits.TryGetValue(sha, out var c); sha = c.Commit.ParentShas.FirstOrDefault() ?? from)
                files.AddRange(c.Files);
            return Task.FromResult(GitCodeResults.FromValue<IReadOnlyList<GitFileDiff>>(files));
        }
    }

    /// <summary>The provider's code reader over the same repository.</summary>
    public sealed class GitReader(GitFake git)
    {
        /// <summary>
        /// Lists every ref name. The second argument is true only for "main".
        /// </summary>
        public Task<IReadOnlyList<GitBranch>> ListBranchesAsync(string projectId, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<GitBranch>>([.. git.Refs.Keys.Select(name => new GitBranch(name, name == "main", false, null, null))]);
        /// <summary>
        /// Checks ref names only, so a bare commit sha reports NotFound.
        /// </summary>
        public Task<GitCodeResult<bool>> ReferenceExistsAsync(string projectId, string reference, CancellationToken ct) =>
            Task.FromResult(git.Refs.ContainsKey(reference) ? GitCodeResults.FromValue(true) : GitCodeResults.Fail<bool>(GitCodeFailure.NotFound));
        /// <summary>
        /// Unlike GitFake.ReadFileAsync, a missing path returns null here instead of a failure
        /// result.
        /// </summary>
        public Task<GitFile> ReadFileAsync(string projectId, string reference, string path, CancellationToken ct) =>
            Task.FromResult(git.Files.TryGetValue(path, out var text) ? new GitFile(path, reference, text, false) : null!);
        /// <summary>
        /// Returns the whole stored tree, whatever reference and path are given.
        /// </summary>
        public Task<GitCodeResult<IReadOnlyList<GitTreeEntry>>> ListTreeAsync(string projectId, string reference, string path, CancellationToken ct) =>
            Task.FromResult(GitCodeResults.FromValue<IReadOnlyList<GitTreeEntry>>(git.Tree));
        /// <summary>
        /// Returns all stored hunks, ignoring path and line range.
        /// </summary>
        public Task<IReadOnlyList<GitBlameHunk>> BlameRangeAsync(string projectId, string reference, string path, int start, int end, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<GitBlameHunk>>(git.Blame);
    }

    /// <summary>The storage inventory, the worker reclaim channel and the reclaim audit.</summary>
    public sealed class StorageFake
    {
        /// <summary>
        /// Set by tests before any handler reads the inventory.
        /// </summary>
        public StorageInventoryView Current { get; set; } = null!;
        /// <summary>
        /// When null, ReclaimAsync reports the request as not delivered.
        /// </summary>
        public WorkerReclaimReply? Reply;
        public readonly ReclaimRows Reclaims = new();
        public Task NotifyReclaimStartedAsync(string targetId, CancellationToken ct) => Task.CompletedTask;
        public Task NotifyReclaimCompletedAsync(string targetId, CancellationToken ct) => Task.CompletedTask;
        /// <summary>
        /// Delivered exactly when a Reply is set, carrying that reply back.
        /// </summary>
        public Task<WorkerReclaimDelivery> ReclaimAsync(WorkerNodeId workerId, Guid requestId, IReadOnlyList<string> scopes, CancellationToken ct) =>
            Task.FromResult(new WorkerReclaimDelivery(Reply is not null, Reply));
    }

    public sealed class ReclaimRows() : Repo<StorageReclaim>(r => r.Id)
    {
        /// <summary>
        /// The first `limit` rows in insertion order. The overload sits beside the base
        /// ListAsync(ct), and Fake tells them apart by parameter count.
        /// </summary>
        public Task<IReadOnlyList<StorageReclaim>> ListAsync(int limit, CancellationToken ct) => Task.FromResult<IReadOnlyList<StorageReclaim>>([.. Rows.Take(limit)]);
    }
}
