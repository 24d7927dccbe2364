using System.Collections.Concurrent;

namespace Daemon.Runtime;

/// <summary>
/// A single tuple aggregated over a flow-log window: packet and byte
/// counters in both directions, the transport it was seen on, and the
/// window it covers.
/// </summary>
internal readonly record struct DrainedFlow(
    string NetworkId,
    string LocalIp,
    string RemoteIp,
    byte Protocol,
    ushort LocalPort,
    ushort RemotePort,
    long TxPackets,
    long TxBytes,
    long RxPackets,
    long RxBytes,
    string Transport,
    DateTime WindowStartUtc,
    DateTime WindowEndUtc);

/// <summary>
/// Result of draining the accumulator: the aggregated tuples plus the count
/// of observations dropped because the tracked-flow cap was reached. The
/// drop counter is reset alongside the tuple drain.
/// </summary>
internal readonly record struct FlowDrain(
    IReadOnlyList<DrainedFlow> Flows,
    long DroppedFlows);

/// <summary>
/// Bounded, lock-free flow-log accumulator. Each observation increments
/// counters with interlocked operations; the first observation for a tuple
/// inserts it. Once the tracked-flow ceiling is reached, new tuples only
/// increment the drop counter instead of growing the dictionary.
/// </summary>
internal sealed class FlowLogAccumulator
{
    /// <summary>
    /// This limits distinct tuples, not observations. An already tracked tuple keeps counting after
    /// the limit is reached.
    /// </summary>
    public const int MaxTrackedFlows = 8192;

    private readonly ConcurrentDictionary<FlowKey, FlowCounters> flows = new();
    private volatile bool enabled;
    private long droppedFlows;

    public bool Enabled
    {
        get => enabled;
        set => enabled = value;
    }

    public void RecordOutbound(
        string networkId,
        string localIp,
        string remoteIp,
        byte protocol,
        ushort localPort,
        ushort remotePort,
        long bytes,
        string transport)
    {
        // While disabled, observations are discarded without touching the drop counter.
        if (!enabled) return;
        Accumulate(networkId, localIp, remoteIp, protocol, localPort, remotePort, true, bytes, transport);
    }

    public void RecordInbound(
        string networkId,
        string localIp,
        string remoteIp,
        byte protocol,
        ushort localPort,
        ushort remotePort,
        long bytes,
        string transport)
    {
        if (!enabled) return;
        Accumulate(networkId, localIp, remoteIp, protocol, localPort, remotePort, false, bytes, transport);
    }

    private void Accumulate(
        string networkId,
        string localIp,
        string remoteIp,
        byte protocol,
        ushort localPort,
        ushort remotePort,
        bool sent,
        long bytes,
        string transport)
    {
        var key = new FlowKey(networkId, localIp, remoteIp, protocol, localPort, remotePort);
        // Known tuples take this path and skip the cap check, so only new tuples can be dropped.
        if (flows.TryGetValue(key, out var existing))
        {
            existing.Observe(sent, bytes, transport);
            return;
        }

        if (flows.Count >= MaxTrackedFlows)
        {
            Interlocked.Increment(ref droppedFlows);
            return;
        }

        // GetOrAdd makes threads racing on the same new tuple share one counter object. A factory
        // result that loses the race is discarded along with its first-seen time.
        existing = flows.GetOrAdd(key, _ => new FlowCounters(DateTime.UtcNow, transport));
        existing.Observe(sent, bytes, transport);
    }

    /// <summary>
    /// Drain all aggregated tuples, removing them from the tracked-flow set
    /// and resetting the drop counter.
    /// </summary>
    public FlowDrain Drain()
    {
        var windowEnd = DateTime.UtcNow;
        // The drop counter is swapped to zero first, so drops recorded during this drain are
        // reported with the next one.
        var dropped = Interlocked.Exchange(ref droppedFlows, 0);
        if (flows.IsEmpty)
            return new FlowDrain(Array.Empty<DrainedFlow>(), dropped);

        var drained = new List<DrainedFlow>(flows.Count);
        foreach (var key in flows.Keys)
        {
            // A key listed by the enumeration may already be gone, for example after Clear. It is
            // skipped.
            if (!flows.TryRemove(key, out var counters))
                continue;

            var (txPackets, txBytes, rxPackets, rxBytes, transport) = counters.Snapshot();
            drained.Add(new DrainedFlow(
                key.NetworkId,
                key.LocalIp,
                key.RemoteIp,
                key.Protocol,
                key.LocalPort,
                key.RemotePort,
                txPackets,
                txBytes,
                rxPackets,
                rxBytes,
                transport,
                counters.FirstSeenUtc,
                windowEnd));
        }

        return new FlowDrain(drained, dropped);
    }

    public void Clear()
    {
        flows.Clear();
        Interlocked.Exchange(ref droppedFlows, 0);
    }

    private readonly record struct FlowKey(
        string NetworkId,
        string LocalIp,
        string RemoteIp,
        byte Protocol,
        ushort LocalPort,
        ushort RemotePort);

    private sealed class FlowCounters
    {
        private long txPackets;
        private long txBytes;
        private long rxPackets;
        private long rxBytes;
        private string transport;

        public DateTime FirstSeenUtc { get; }

        public FlowCounters(DateTime firstSeenUtc, string transport)
        {
            FirstSeenUtc = firstSeenUtc;
            // A null or empty transport is stored as "unknown", so later observations can replace
            // it.
            this.transport = string.IsNullOrEmpty(transport) ? "unknown" : transport;
        }

        public void Observe(bool sent, long bytes, string transport)
        {
            if (sent)
            {
                Interlocked.Increment(ref txPackets);
                Interlocked.Add(ref txBytes, bytes);
            }
            else
            {
                Interlocked.Increment(ref rxPackets);
                Interlocked.Add(ref rxBytes, bytes);
            }

            // Merge rule: a concrete transport replaces "unknown", and a different concrete one
            // turns it into "mixed", which stays. For example, "udp" then "relay" gives "mixed".
            if (string.IsNullOrEmpty(transport) || transport == "unknown")
                return;

            var current = Volatile.Read(ref this.transport);
            if (string.IsNullOrEmpty(current) || current == "unknown")
            {
                Volatile.Write(ref this.transport, transport);
                return;
            }

            if (current != transport && current != "mixed")
                Volatile.Write(ref this.transport, "mixed");
        }

        /// <summary>
        /// Each counter is read atomically on its own, but the five values are not taken as one
        /// snapshot.
        /// </summary>
        public (long TxPackets, long TxBytes, long RxPackets, long RxBytes, string Transport) Snapshot()
            => (
                Interlocked.Read(ref txPackets),
                Interlocked.Read(ref txBytes),
                Interlocked.Read(ref rxPackets),
                Interlocked.Read(ref rxBytes),
                Volatile.Read(ref transport));
    }
}
