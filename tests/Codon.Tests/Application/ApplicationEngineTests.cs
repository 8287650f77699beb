/*
 * Covers three application building blocks: the low-disk evaluator's change detection, the per-key
 * stream batcher's send rules, and the dispatcher's handler lookup through an IServiceProvider.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Realtime;
using Codon.Application.Storage;

namespace Codon.Tests.Application;

public class ApplicationEngineTests
{
    [Fact]
    public void Low_disk_alerts_on_a_change_of_the_low_set_only()
    {
        var evaluator = new LowDiskEvaluator();
        var low = new DiskSample("h1", "/", 5, 100);
        var ok = new DiskSample("h1", "/data", 50, 100);

        // Update returns true only when the set of low samples changes. Trace with threshold 10:
        // the first empty call is true, adding the 5-of-100 sample is true, 5 dropping to 4 keeps
        // the same set and gives false, losing it gives true, and a second empty set gives false.
        Assert.True(evaluator.Update([], 10));
        Assert.True(evaluator.Update([low, ok], 10));
        Assert.False(evaluator.Update([low with { FreeBytes = 4 }, ok], 10));
        Assert.True(evaluator.Update([ok], 10));
        Assert.False(evaluator.Update([], 10));
    }

    [Fact]
    public async Task Stream_batches_go_out_at_the_cap_on_a_terminal_item_and_on_flush()
    {
        var sent = new List<string>();
        // A one-hour window keeps the timer out of the test, so only the cap, a terminal item and
        // FlushAsync send. Here a,b hits the cap of 2, terminal d sends c,d, and e waits for the
        // flush.
        await using var batcher = new StreamBatcher<string>(
            new RealtimeBatchOptions { BatchCap = 2, FlushWindow = TimeSpan.FromHours(1) },
            (key, batch, _) => { lock (sent) sent.Add($"{key}:{string.Join(",", batch)}"); return Task.CompletedTask; });

        await batcher.EnqueueAsync("job", "a");
        await batcher.EnqueueAsync("job", "b");
        await batcher.EnqueueAsync("job", "c");
        await batcher.EnqueueAsync("job", "d", terminal: true);
        await batcher.EnqueueAsync("job", "e");
        await batcher.FlushAsync("job");

        Assert.Equal(["job:a,b", "job:c,d", "job:e"], sent);
    }

    [Fact]
    public async Task Stream_drops_items_while_a_full_batch_is_sending_but_keeps_terminal_ones()
    {
        var sent = new List<string>();
        var firstSend = new TaskCompletionSource();
        // Cap 1 with a first send that stays pending. "a" is in flight, "b" fills the buffer, "c"
        // is dropped, and terminal "d" is kept beyond the cap, so the flush sends "b,d".
        await using var batcher = new StreamBatcher<string>(
            new RealtimeBatchOptions { BatchCap = 1, FlushWindow = TimeSpan.FromHours(1) },
            (_, batch, _) =>
            {
                lock (sent) sent.Add(string.Join(",", batch));
                // Returning the pending task keeps the first batch in flight until SetResult
                // below.
                return sent.Count == 1 ? firstSend.Task : Task.CompletedTask;
            });

        await batcher.EnqueueAsync("job", "a");
        await batcher.EnqueueAsync("job", "b");
        await batcher.EnqueueAsync("job", "c");
        await batcher.EnqueueAsync("job", "d", terminal: true);
        firstSend.SetResult();
        await batcher.FlushAsync("job");

        Assert.Equal(["a", "b,d"], sent);
    }

    private sealed record Ping(int Value) : ICommand<int>;

    private sealed record Pong : IQuery<string>;

    private sealed class PingHandler : ICommandHandler<Ping, int>
    {
        public Task<int> HandleAsync(Ping command, CancellationToken cancellationToken) => Task.FromResult(command.Value + 1);
    }

    /// <summary>
    /// Returns null for any type not in the dictionary, which is how a missing handler looks to the
    /// dispatcher.
    /// </summary>
    private sealed class Services(Dictionary<Type, object> services) : IServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetValueOrDefault(serviceType);
    }

    [Fact]
    public async Task Dispatcher_runs_the_registered_handler_and_fails_without_one()
    {
        // Only the Ping handler is registered, so querying Pong finds no handler and throws
        // InvalidOperationException.
        var dispatcher = new Dispatcher(new Services(new() { [typeof(ICommandHandler<Ping, int>)] = new PingHandler() }));

        Assert.Equal(42, await dispatcher.SendAsync(new Ping(41)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.QueryAsync(new Pong()));
    }
}
