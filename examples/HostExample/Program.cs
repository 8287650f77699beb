/*
 * Fills a dependency-injection container with the Application's command and query handlers, backs
 * them with one in-memory object that is the work item repository, unit of work and access policy,
 * then creates a work item and prints the project board. Reflection over the assembly holding
 * Dispatcher finds the handlers, and every registration must be made before the provider is built
 * and the dispatcher resolved. Changes land directly in the store's list.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Planning;
using Codon.Domain.Common;
using Codon.Domain.Planning;
using Microsoft.Extensions.DependencyInjection;

// A host registers every handler of the Application under its closed handler interface, which is
// what Dispatcher resolves for each command and query...
var services = new ServiceCollection();
foreach (var type in typeof(Dispatcher).Assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false }))
{
    // Only closed generic interfaces whose definition is one of the two handler contracts pass, so
    // a class that handles several messages is registered once for each such interface.
    foreach (var handler in type.GetInterfaces().Where(contract => contract.IsGenericType
        && (contract.GetGenericTypeDefinition() == typeof(ICommandHandler<,>) || contract.GetGenericTypeDefinition() == typeof(IQueryHandler<,>))))
    {
        // Transient means each resolution builds a new handler instance.
        services.AddTransient(handler, type);
    }
}

// ...hands in its own repositories and access policy (here one in-memory store)...
var store = new InMemoryWorkItems();
// The same instance serves all three interfaces, so whatever the repository adds is what the unit
// of work and the policy work against.
services.AddSingleton<IWorkItemRepository>(store).AddSingleton<IUnitOfWork>(store).AddSingleton<IProjectAccessPolicy>(store);
services.AddSingleton<IDispatcher, Dispatcher>();
var dispatcher = services.BuildServiceProvider().GetRequiredService<IDispatcher>();

// ...and sends commands and queries through the dispatcher.
var project = new ProjectId("acme/app");
var id = await dispatcher.SendAsync(new CreateWorkItemCommand(project, "Sign-in form", "Email and password", WorkItemType.Task, Priority.None));
var board = await dispatcher.QueryAsync(new GetProjectBoardQuery(project));
Console.WriteLine($"Created work item {id}");
foreach (var lane in board.Lanes)
{
    Console.WriteLine($"{lane.Name}: {string.Join(", ", lane.Items.Select(card => $"{card.Title} ({card.Type})"))}");
}

/// <summary>The host's work item store; a real host backs this with its database.</summary>
sealed class InMemoryWorkItems : IWorkItemRepository, IUnitOfWork, IProjectAccessPolicy
{
    private readonly List<WorkItem> _items = [];

    public Task<WorkItem> GetAsync(WorkItemId id, CancellationToken cancellationToken = default) =>
        Task.FromResult(_items.FirstOrDefault(item => item.Id == id)!);

    public Task<IReadOnlyList<WorkItem>> ListByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<WorkItem>>([.. _items.Where(item => item.ProjectId == projectId)]);

    /// <summary>
    /// Items with no milestone are skipped; the others match when their milestone is among the ids
    /// given.
    /// </summary>
    public Task<IReadOnlyList<WorkItem>> ListByMilestoneIdsAsync(IReadOnlyCollection<MilestoneId> milestoneIds, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<WorkItem>>([.. _items.Where(item => item.MilestoneId is { } milestone && milestoneIds.Contains(milestone))]);

    /// <summary>
    /// Title and description are joined with a space and searched case-insensitively, so "form
    /// email" matches the sign-in item created below; matches keep insertion order and stop after
    /// limit.
    /// </summary>
    public Task<IReadOnlyList<WorkItem>> SearchAsync(IReadOnlyCollection<ProjectId> projectIds, string term, int limit, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<WorkItem>>([.. _items.Where(item => projectIds.Contains(item.ProjectId)
            && $"{item.Title} {item.Description}".Contains(term, StringComparison.OrdinalIgnoreCase)).Take(limit)]);

    public void Add(WorkItem workItem) => _items.Add(workItem);

    public void Remove(WorkItem workItem) => _items.Remove(workItem);

    /// <summary>
    /// Add and Remove have already changed the list, so saving has nothing to write and reports 0.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) => Task.FromResult(0);

    /// <summary>
    /// Both checks answer true for any project id.
    /// </summary>
    public Task<bool> CanAccessAsync(ProjectId projectId, CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task<bool> ProjectExistsAsync(ProjectId projectId, CancellationToken cancellationToken = default) => Task.FromResult(true);
}
