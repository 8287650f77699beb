using System.Threading.Channels;

namespace Codon.Cli;

/// <summary>
/// Bridges a blocking line source to async cancellation: the blocking read
/// (<see cref="Console.ReadLine"/> or a line queue) runs on a background task
/// that pushes each line into a channel, and <see cref="ReadAsync"/> waits on
/// that channel against a <see cref="CancellationToken"/> — so your stop signal
/// unblocks the wait <b>immediately</b>, even mid-read, where the blocking call
/// runs to its natural end. A cancelled wait abandons the in-flight blocking
/// read to the runtime. Lines already buffered at cancellation are never
/// dropped. A single awaiter only.
/// </summary>
internal sealed class CancellableLineReader
{
    /// <summary>
    /// Unbounded, so the reader loop's TryWrite never fails for lack of room. Unread lines simply
    /// accumulate until ReadAsync takes them.
    /// </summary>
    private readonly Channel<string> _lines = Channel.CreateUnbounded<string>();

    /// <summary>
    /// The loop starts at construction and its task is never awaited. It runs until the source
    /// returns null or throws.
    /// </summary>
    public CancellableLineReader(Func<string?> source) =>
        _ = Task.Run(() => ReadLoop(source));

    /// <summary>
    /// The next line, or <c>null</c> at end of input (or once the channel closes) —
    /// matching <see cref="Console.ReadLine"/>'s contract, which lets this wrapper
    /// slot in beneath the composer's unchanged null-vs-cancellation handling.
    /// </summary>
    /// <exception cref="OperationCanceledException">
    /// When <paramref name="cancellationToken"/> is cancelled before a line
    /// arrives — Esc cancelling a turn from the managed-hosts own-thread idle wait.
    /// </exception>
    public async Task<string?> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _lines.Reader.ReadAsync(cancellationToken);
        }
        catch (ChannelClosedException)
        {
            // The source ended (EOF or its own break) — same as ReadLine's end-of-input null.
            return null;
        }
    }

    private void ReadLoop(Func<string?> source)
    {
        try
        {
            // A null from the source ends the loop, matching ReadLine's end of input.
            while (source() is { } line)
                _lines.Writer.TryWrite(line);
        }
        catch
        {
            // Source failure (e.g. stream disposed at shutdown) ends the stream —
            // same as a blocked ReadLine returning null.
        }
        finally
        {
            // Once completed and drained, every later ReadAsync throws ChannelClosedException,
            // which ReadAsync maps to null. Lines written before completion are still delivered
            // first.
            _lines.Writer.TryComplete();
        }
    }
}
