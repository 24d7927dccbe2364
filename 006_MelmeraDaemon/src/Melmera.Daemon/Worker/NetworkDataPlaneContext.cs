using System.Threading.Channels;
using Melmera.Device;

namespace MelmeraDaemon;

/// <summary>Marker for the data-plane manager as the daemon's services see it.</summary>
internal interface INetworkDataPlaneAccess
{
}

/// <summary>A packet read from the TUN device, in a buffer rented from the manager's pool.</summary>
internal readonly record struct OutboundPacket(byte[] Buffer, int Length, long EnqueuedTicks);

internal sealed record DataPlaneRuntimeSnapshot(
    IReadOnlyList<string> ActiveNetworkIds,
    IReadOnlyList<string> AssignedIps,
    bool HasRuntimeState);

/// <summary>One network's data plane: its TUN device, queues, loops and counters.</summary>
internal sealed class NetworkDataPlaneContext
{
    public long InboundQueueEnqueued;
    public long InboundQueueDropped;
    public long OutboundQueueEnqueued;
    public long OutboundQueueBackpressureCount;
    public long OutboundQueueDropped;
    public long LastInboundQueueLogTicks;
    public long LastOutboundQueueLogTicks;
    public long LastOutboundAgeLogTicks;

    public NetworkDataPlaneContext(
        string networkId,
        string assignedIp,
        uint? assignedIpv4,
        string adapterName,
        ITunDevice device,
        CancellationTokenSource cancellation,
        Channel<OutboundPacket> outboundPacketChannel,
        Channel<byte[]> inboundPacketChannel)
    {
        NetworkId = networkId;
        AssignedIp = assignedIp;
        AssignedIpv4 = assignedIpv4;
        AdapterName = adapterName;
        Device = device;
        Cancellation = cancellation;
        OutboundPacketChannel = outboundPacketChannel;
        InboundPacketChannel = inboundPacketChannel;
    }

    public string NetworkId { get; }

    public string AssignedIp { get; }

    public uint? AssignedIpv4 { get; }

    public string AdapterName { get; }

    public ITunDevice Device { get; }

    public CancellationTokenSource Cancellation { get; }

    public Channel<OutboundPacket> OutboundPacketChannel { get; }

    public Channel<byte[]> InboundPacketChannel { get; }

    /// <summary>Serializes writes to the TUN device between the fast path and the write loop.</summary>
    public SemaphoreSlim InboundWriteGate { get; } = new(1, 1);

    public Task? DeviceReadLoopTask { get; set; }

    public Task[] OutboundForwardLoopTasks { get; set; } = [];

    public Task? DeviceWriteLoopTask { get; set; }

    /// <summary>False once any of the read, write or forward loops has ended.</summary>
    public bool IsPipelineAlive() =>
        DeviceReadLoopTask is { IsCompleted: false }
        && DeviceWriteLoopTask is { IsCompleted: false }
        && OutboundForwardLoopTasks.All(task => !task.IsCompleted);
}
