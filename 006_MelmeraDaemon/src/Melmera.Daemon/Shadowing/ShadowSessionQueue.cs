using System.Threading.Channels;
using Melmera.Shadowing;

namespace Melmera.Daemon.Shadowing;

/// <summary>
/// A bounded, single-reader queue for shadow messages with DROP-WRITE
/// backpressure: overflow drops the NEWEST message and counts it, rather than
/// parking the producer.
///
/// Used for viewer→host delivery so a wedged pipe or an untrusted flooding
/// viewer can never stall the producer.
/// </summary>
internal sealed class ShadowSessionQueue
{
    /// <summary>
    /// Capacity 1024 is the message count at which DropWrite starts discarding new writes.
    /// </summary>
    public const int DefaultCapacity = 1024;

    // Coalescable telemetry only: a brief burst collapses to its newest
    // snapshot. Input, keyframes, control, and terminal messages must never be
    // discarded, so only Metrics is listed.
    private static readonly ShadowMessageType[] DefaultCoalesced =
    [
        ShadowMessageType.Metrics,
    ];

    private readonly Channel<ShadowMessage> channel;
    private long dropped;

    // Supersession bookkeeping for coalesced types. Each coalesced type keeps a
    // count of queued-but-not-yet-dequeued messages and the reader discards a
    // message while a newer one of its type is still queued. Sized for the full
    // byte range so a new ShadowMessageType can never index past the end.
    private readonly int[] pendingByType = new int[256];
    private readonly bool[] coalesced = new bool[256];

    /// <param name="capacity">Bound; DropWrite silently rejects messages beyond this.</param>
    /// <param name="coalescedTypes">
    /// Types where a new message supersedes an older one still in the queue:
    /// only the newest queued instance of each is delivered. Null selects the
    /// telemetry default ({Metrics}); pass an empty sequence to disable
    /// coalescing entirely.
    /// </param>
    public ShadowSessionQueue(int capacity = DefaultCapacity, IEnumerable<ShadowMessageType>? coalescedTypes = null)
    {
        channel = Channel.CreateBounded<ShadowMessage>(
            new BoundedChannelOptions(capacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropWrite,
            },
            OnDropped);

        foreach (var type in coalescedTypes ?? DefaultCoalesced)
            coalesced[(int)type] = true;
    }

    /// <summary>Count of messages dropped because the bound was hit.</summary>
    public long DroppedCount => Interlocked.Read(ref dropped);

    /// <summary>
    /// Non-blocking enqueue.
    /// Returns true when the channel took the message; returns false when the
    /// channel writer refused it. Overflow drops are counted in
    /// <see cref="DroppedCount"/>.
    /// </summary>
    public bool TryEnqueue(ShadowMessage message)
    {
        var type = (int)message.Type;
        // Under DropWrite, a full channel still reports success and passes the message to
        // OnDropped. So false here means the writer has already been completed.
        if (!channel.Writer.TryWrite(message))
            return false;

        // Credit the message only once the channel took it (an overflow drop has
        // already released its credit in OnDropped), so the reader never
        // discards an older message for a newer one that is not queued.
        if (coalesced[type])
            Interlocked.Increment(ref pendingByType[type]);
        return true;
    }

    // Fires for every message the channel drops on overflow.
    private void OnDropped(ShadowMessage message)
    {
        var type = (int)message.Type;
        // This pairs with the increment in TryEnqueue, so a message dropped on overflow nets zero
        // on its type's pending count.
        if (coalesced[type])
            Interlocked.Decrement(ref pendingByType[type]);
        Interlocked.Increment(ref dropped);
    }

    /// <summary>
    /// Waits for the next message. Returns null once the queue has been
    /// completed and fully drained (reader should exit).
    /// </summary>
    public async ValueTask<ShadowMessage?> DequeueAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            while (channel.Reader.TryRead(out var message))
            {
                var type = (int)message.Type;
                // The count covers queued messages of this type, this one included. Example: two
                // Metrics queued gives a count of 2. Reading the first drops it to 1, so it is
                // discarded. Reading the second drops it to 0, so it is delivered.
                if (coalesced[type] && Interlocked.Decrement(ref pendingByType[type]) > 0)
                    continue; // a newer message of this type is already queued — discard the stale one

                return message;
            }

            // This is false only once the writer is completed and the channel is empty. Cancelling
            // the token throws instead of returning null.
            if (!await channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                return null;
        }
    }

    /// <summary>
    /// Stops accepting new messages. Already-queued messages remain
    /// readable, so DequeueAsync drains them before returning null.
    /// </summary>
    public void Complete() => channel.Writer.TryComplete();
}
