using System.Reflection;
using System.Runtime.ExceptionServices;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Application.Realtime;
using Codon.Contracts.Assistant;
using Codon.Domain.Delivery;
using Codon.Domain.Docs;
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
    private object? _target;
    private List<string> _calls = null!;

    public static T Of(object? target, List<string> calls)
    {
        T proxy = Create<T, Fake<T>>();
        var fake = (Fake<T>)(object)proxy;
        (fake._target, fake._calls) = (target, calls);
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var parameters = method!.GetParameters();
        var impl = _target?.GetType().GetMethods().FirstOrDefault(m => m.Name == method.Name
            && m.GetParameters().Length == parameters.Length
            && m.GetParameters().Zip(parameters).All(p => p.First.ParameterType.IsAssignableFrom(p.Second.ParameterType)));
        if (impl is not null)
        {
            try { return impl.Invoke(_target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException!); }
        }
        if (_target is not null) throw new NotSupportedException($"{typeof(T).Name}.{method.Name}");
        lock (_calls) _calls.Add(method.Name);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var value = type.GenericTypeArguments[0].IsValueType ? Activator.CreateInstance(type.GenericTypeArguments[0]) : null;
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GenericTypeArguments[0]).Invoke(null, [value]);
        }
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

/// <summary>In-memory rows of one aggregate, looked up by id and project.</summary>
public class Repo<T>(Func<T, object> id) where T : class
{
    public readonly List<T> Rows = [];

    public Task<T> GetAsync(object key, CancellationToken ct) => Task.FromResult(Rows.FirstOrDefault(r => id(r).Equals(key))!);
    public Task<IReadOnlyList<T>> ListByProjectAsync(ProjectId projectId, CancellationToken ct) =>
        List(r => r is IProjectScoped s && s.ProjectId == projectId);
    public void Add(T row) => Rows.Add(row);
    public void Remove(T row) => Rows.Remove(row);
    protected Task<IReadOnlyList<T>> List(Func<T, bool> where) => Task.FromResult<IReadOnlyList<T>>([.. Rows.Where(where)]);
}

/// <summary>
/// The host side of the Application: every handler of the Application assembly registered under its
/// closed ICommandHandler/IQueryHandler interface, the Application's own services, and in-memory fakes
/// for the interfaces a server host hands in. Commands and queries go through the real Dispatcher.
/// </summary>
public sealed partial class JobHost
{
    public static readonly ProjectId Project = new("acme/app");

    public readonly List<string> Notices = [];
    public bool Allowed = true, Exists = true, Admin = true;
    public string ExternalId { get; set; } = "alice";
    public int Saves;

    public bool IsAuthenticated => true;
    public Task<bool> CanAccessAsync(ProjectId projectId, CancellationToken ct) => Task.FromResult(Allowed);
    public Task<bool> ProjectExistsAsync(ProjectId projectId, CancellationToken ct) => Task.FromResult(Exists);
    public Task<bool> IsAdminAsync(CancellationToken ct) => Task.FromResult(Admin);
    public Task<int> SaveChangesAsync(CancellationToken ct) => Task.FromResult(++Saves);

    public Task<ChatAuthor> GetAsync(string externalId, CancellationToken ct) => Task.FromResult(new ChatAuthor(externalId, externalId, null));

    public readonly Repo<WorkItem> WorkItems = new(w => w.Id);
    public readonly Repo<Milestone> Milestones = new(m => m.Id);
    public readonly RunRows Runs = new();
    public readonly DocRows DocPages = new();
    public readonly Repo<RunRollbackRecord> Rollbacks = new(r => r.RunId);

    public sealed class RunRows() : Repo<DevelopmentRun>(r => r.Id)
    {
        public Task<DevelopmentRun?> GetLatestByMilestoneAsync(MilestoneId id, CancellationToken ct) =>
            Task.FromResult(Rows.LastOrDefault(r => r.MilestoneId == id));
    }

    public sealed class DocRows() : Repo<DocPage>(p => p.Id)
    {
        public Task<DocPage> FindBySlugAsync(ProjectId projectId, string slug, CancellationToken ct) =>
            Task.FromResult(Rows.FirstOrDefault(p => p.ProjectId == projectId && p.Slug == slug)!);
    }

    public readonly IDispatcher Dispatcher;
    private readonly ServiceCollection _services = new();

    public JobHost()
    {
        var application = typeof(Dispatcher).Assembly;
        foreach (var type in application.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }))
        {
            foreach (var contract in type.GetInterfaces().Where(i => i.IsGenericType
                && (i.GetGenericTypeDefinition() == typeof(ICommandHandler<,>) || i.GetGenericTypeDefinition() == typeof(IQueryHandler<,>))))
            {
                _services.AddTransient(contract, type);
            }
        }
        _services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        Add<ICurrentUser>(this);
        Add<IProjectAccessPolicy>(this);
        Add<IPlatformAdminPolicy>(this);
        Add<IUnitOfWork>(this);
        Add<IRealtimeNotifier>(null);
        Add<IWorkItemRepository>(WorkItems);
        Add<IMilestoneRepository>(Milestones);
        Add<IDevelopmentRunRepository>(Runs);
        Add<IRunRollbackRepository>(Rollbacks);
        Add<IUserDirectory>(this);
        Add<IDocPageRepository>(DocPages);
        Dispatcher = new Dispatcher(_services.BuildServiceProvider());
    }

    public Task<TResult> Send<TResult>(ICommand<TResult> command) => Dispatcher.SendAsync(command);
    public Task<TResult> Query<TResult>(IQuery<TResult> query) => Dispatcher.QueryAsync(query);

    private void Add<TContract>(object? target) where TContract : class =>
        _services.AddSingleton(_ => Fake<TContract>.Of(target, Notices));
}
