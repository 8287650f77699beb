/*
 * Exercises instance settings, notification clearing and muting, and storage inventory and reclaim
 * through a shared JobHost, which sends commands, runs queries and exposes its recorded side
 * effects for assertions. Each test checks the successful path first, then inputs that should
 * raise DomainException, and finally turns off Admin to expect AccessDeniedException, so the
 * permission check comes last.
 */
using System.Text.Json;
using Codon.Application.Access;
using Codon.Application.Instance;
using Codon.Application.Notifications;
using Codon.Application.Storage;
using Codon.Contracts.Delivery;
using Codon.Contracts.Projects;
using Codon.Contracts.Instance;
using Codon.Contracts.Storage;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Microsoft.Extensions.DependencyInjection;

namespace Codon.Tests.Application.Jobs;

public class PlatformJobTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with its own host and
    /// its own recorded state.
    /// </summary>
    private readonly JobHost host = new();

    /// <summary>
    /// Wraps one setting in a single-entry dictionary, turning the value into a JsonElement; for
    /// example, Update("MaxAttempts", "five") sends a JSON string.
    /// </summary>
    private static UpdateInstanceSettingsCommand Update(string name, object value) =>
        new(new UpdateInstanceSettingsRequest(new Dictionary<string, JsonElement> { [name] = JsonSerializer.SerializeToElement(value) }));

    [Fact]
    public async Task Instance_settings_are_updated_and_read_back_with_secrets_masked()
    {
        await host.Send(Update("Model", "gpt-x"));
        await host.Send(Update("ApiKey", "sk-123"));
        var settings = (await host.Query(new GetInstanceSettingsQuery())).Settings.ToDictionary(s => s.Name);
        Assert.Equal(("gpt-x", true), (settings["Model"].Effective.GetString(), settings["Model"].Overridden));
        // The secret reads back masked, while the stored value carries the "enc:" prefix and the
        // accessor returns the plain key.
        Assert.Equal(("••••••••", true), (settings["ApiKey"].Effective.GetString(), settings["ApiKey"].Secret));
        Assert.Equal("enc:sk-123", host.Instance!.ApiKey);
        Assert.Equal("sk-123", (await host.Services.GetRequiredService<IInstanceSettingsAccessor>().GetAiAsync()).ApiKey);

        await Assert.ThrowsAsync<DomainException>(() => host.Send(Update("MaxAttempts", "five")));
        await Assert.ThrowsAsync<DomainException>(() => host.Send(Update("Colour", "red")));
        host.Admin = false;
        await Assert.ThrowsAsync<AccessDeniedException>(() => host.Query(new GetInstanceSettingsQuery()));
    }

    [Fact]
    public async Task Notifications_are_cleared_and_kinds_muted_for_the_signed_in_user()
    {
        // The two "job-failed" entries collapse into one key, and "forged:1" is not recorded,
        // leaving just two cleared kinds.
        await host.Send(new ClearNotificationsCommand(["job-failed", "job-failed", "run-needs-human", "forged:1"]));
        Assert.Equal(["job-failed", "run-needs-human"], host.Cleared.Keys.Order());
        Assert.Contains("PublishNotificationsClearedAsync", host.Notices);
        await host.Send(new SetMutedKindsCommand([AppNotificationKind.JobFailed]));
        // Mutes are stored under the host's signed-in user.
        Assert.Equal([AppNotificationKind.JobFailed], host.Muted["alice"]);
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new SetMutedKindsCommand(["nonsense"])));
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new ClearNotificationsCommand([" "])));
    }

    [Fact]
    public async Task Storage_status_is_reported_and_a_worker_reclaim_is_audited()
    {
        host.Storage.Current = new StorageInventoryView(null!, [], 20, 10, 15, 5);
        Assert.Same(host.Storage.Current, await host.Query(new GetStorageInventoryQuery()));

        var node = WorkerNode.Register(new WorkerTokenId(Guid.NewGuid()), "box", [], 1, new(new HashSet<WorkerExecutionBackend>(), "linux", false));
        // Adding the node to the fake worker rows lets the reclaim resolve the target name "box".
        host.Workers.Rows.Add(node);
        // Scripted worker reply: 2048 bytes reclaimed by one succeeded BuildCache scope.
        host.Storage.Reply = new(2048, [new(ReclaimScopes.BuildCache, WorkerReclaimScopeState.Succeeded, 2048, null)], "cleaned");
        var target = ReclaimStorageTarget.Worker(node.Id.Value.ToString());
        var reclaim = await host.Send(new ReclaimStorageCommand(target, [ReclaimScopes.BuildCache]));
        Assert.Equal(("succeeded", 2048L, "box"), (reclaim.Outcome, reclaim.BytesReclaimed, reclaim.TargetName));
        // The reclaim is also written as an audit row, and the list query returns it.
        Assert.Equal(reclaim.Id, Assert.Single(await host.Query(new ListStorageReclaimsQuery(10))).Id);
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new ReclaimStorageCommand(target, ["everything"])));
        host.Admin = false;
        await Assert.ThrowsAsync<AccessDeniedException>(() => host.Query(new GetStorageInventoryQuery()));
    }
}
