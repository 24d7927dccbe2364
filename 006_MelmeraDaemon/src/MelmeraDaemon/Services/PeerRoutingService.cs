using System.Buffers.Binary;
using System.Collections.Concurrent;
using Daemon.Runtime;
using Melmera.Daemon;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RALRAREX.Networking;

namespace MelmeraDaemon;

/// <summary>
/// Moves IP packets between the TUN adapters and the peers: an outbound packet goes to the peer whose assigned IP is
/// its destination (resolved from the node map and cached as a <see cref="PeerRoute"/>); a packet from a peer is
/// queued to the adapter that owns its destination.
/// </summary>
internal sealed class PeerRoutingService
{
    private readonly NetworkDataPlaneManager dataPlane;
    private readonly Lazy<MembershipSynchronizationService> membership;
    private readonly ControlPlaneOptions options;
    private readonly FlowLogAccumulator flows;
    private readonly ExitPointService exitPoints;
    private readonly ILogger<PeerRoutingService> logger;
    private readonly ConcurrentDictionary<(string NetworkId, string Ip), PeerRoute> routes = new();

    public PeerRoutingService(
        NetworkDataPlaneManager dataPlane,
        Lazy<MembershipSynchronizationService> membership,
        IOptions<TapClientOptions> options,
        FlowLogAccumulator flows,
        ExitPointService exitPoints,
        ILogger<PeerRoutingService> logger)
    {
        this.dataPlane = dataPlane;
        this.flows = flows;
        this.exitPoints = exitPoints;
        this.membership = membership;
        this.options = options.Value.ControlPlane;
        this.logger = logger;
        dataPlane.RegisterPeerPacketObserver(OnPeerPacket);
    }

    /// <summary>The node map changed: routes are resolved again on next use.</summary>
    public void InvalidateRoutes() => routes.Clear();

    /// <summary>The outbound packet processor of the data plane: one packet read from the adapter of <paramref name="networkId"/>.</summary>
    public async Task ProcessOutboundPacketAsync(string networkId, string assignedIp, ReadOnlyMemory<byte> packet, CancellationToken cancellationToken)
    {
        if (packet.Length < 20 || packet.Span[0] >> 4 != 4)
        {
            return; // only IPv4 crosses the mesh
        }

        var destination = new System.Net.IPAddress(packet.Span.Slice(16, 4)).ToString();
        // A destination outside the mesh goes to the exit point in use, if any.
        var node = await EnsurePeerNodeByIpAsync(networkId, destination, cancellationToken)
            ?? (exitPoints.ActiveExit is { } exit ? await EnsurePeerNodeByIpAsync(networkId, exit.AssignedIp, cancellationToken) : null);
        if (node is not null && await node.SendPacketAsync(packet, cancellationToken))
        {
            var (protocol, sourcePort, destinationPort) = Ports(packet.Span);
            flows.RecordOutbound(networkId, assignedIp, destination, protocol, sourcePort, destinationPort, packet.Length, node.Transport);
        }
    }

    /// <summary>The IP protocol and, for TCP and UDP, the source and destination ports of an IPv4 packet.</summary>
    private static (byte Protocol, ushort SourcePort, ushort DestinationPort) Ports(ReadOnlySpan<byte> packet)
    {
        var protocol = packet[9];
        var headerLength = (packet[0] & 0x0F) * 4;
        return protocol is 6 or 17 && packet.Length >= headerLength + 4
            ? (protocol, BinaryPrimitives.ReadUInt16BigEndian(packet[headerLength..]), BinaryPrimitives.ReadUInt16BigEndian(packet[(headerLength + 2)..]))
            : (protocol, (ushort)0, (ushort)0);
    }

    /// <summary>The peer with <paramref name="targetIp"/> in the network, as a <see cref="Node"/> of the shared node manager.</summary>
    public Task<Node?> EnsurePeerNodeByIpAsync(string networkId, string targetIp, CancellationToken cancellationToken)
    {
        var key = (networkId, targetIp);
        if (routes.TryGetValue(key, out var cached) && !cached.IsExpired(options.PeerRouteCacheSeconds))
        {
            return Task.FromResult<Node?>(cached.Node);
        }

        var map = membership.Value.Current;
        var peer = map is not null && string.Equals(map.NetworkId, networkId, StringComparison.OrdinalIgnoreCase)
            ? map.Peers.Values.FirstOrDefault(p => p.AssignedIp == targetIp && !p.NodePublicKey.IsEmpty)
            : null;
        if (peer is null || !dataPlane.TryGetActiveNodeManager(out var manager) || manager is null)
        {
            routes.TryRemove(key, out _);
            return Task.FromResult<Node?>(null);
        }

        var node = manager.GetOrCreateNode(peer.NodePublicKey.ToByteArray());
        routes[key] = new PeerRoute(networkId, targetIp, peer.ClientId, Convert.ToBase64String(node.NodePublicKey), node, DateTimeOffset.UtcNow);
        return Task.FromResult<Node?>(node);
    }

    private void OnPeerPacket(Node node, byte[] packet)
    {
        if (packet.Length < 20 || packet[0] >> 4 != 4)
        {
            return;
        }

        // As an exit point, packets for destinations outside the mesh enter the tunnel adapter to be forwarded.
        var delivered = dataPlane.TryQueueInboundPacket(BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(16, 4)), packet)
            || (exitPoints.ForwardingActive && membership.Value.Current is { } current && dataPlane.TryQueueInboundPacketForNetwork(current.NetworkId, packet));
        if (!delivered)
        {
            logger.LogDebug("Packet from a peer dropped: no adapter owns its destination.");
            return;
        }

        if (flows.Enabled && membership.Value.Current is { } map)
        {
            var (protocol, sourcePort, destinationPort) = Ports(packet);
            flows.RecordInbound(map.NetworkId, new System.Net.IPAddress(packet.AsSpan(16, 4)).ToString(), new System.Net.IPAddress(packet.AsSpan(12, 4)).ToString(), protocol, destinationPort, sourcePort, packet.Length, node.Transport);
        }
    }
}
