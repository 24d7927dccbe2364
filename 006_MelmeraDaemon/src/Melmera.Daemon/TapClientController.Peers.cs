/*
 * Answers the peer commands from the node map that membership currently holds. PingAsync resolves
 * the target with FindPeer, gets the peer's mesh node from peer routing and probes it with a timed
 * ping. A timeout, a cancellation or an invalid-operation error becomes a "timeout" failure.
 * GetAclsAsync turns the map's inbound and outbound ACL JSON into rule lists and adds the
 * identities of this device and of each peer, so the rules can be read against names, IPs and
 * tags. Without a node map, pings fail as not found and the ACL snapshot lists no networks.
 */
using System.Text.Json;
using ControlPlane.Contracts.V1;
using Daemon.Protocol;
using Microsoft.Extensions.Logging;

namespace Melmera.Daemon;

/// <summary>The commands about peers: ping and the ACLs.</summary>
internal sealed partial class TapClientController
{
    /// <summary>Pings a peer, named by its assigned IP or its name in the network, through the mesh.</summary>
    public async Task<DaemonCommandResult> PingAsync(string target, int timeoutMilliseconds, CancellationToken cancellationToken)
    {
        var map = membership.Current;
        var peer = map is null ? null : FindPeer(map, target);
        if (map is null || peer is null)
        {
            return DaemonCommandResult.Failed("peer_not_found", $"No peer '{target}' in this device's network.");
        }

        // The node comes from peer routing's cache or is created from the peer's node public key.
        // Null means the map has no key for the peer or there is no active node manager.
        var node = await peerRouting.EnsurePeerNodeByIpAsync(map.NetworkId, peer.AssignedIp, cancellationToken);
        if (node is null)
        {
            return DaemonCommandResult.Failed("peer_unreachable", $"{peer.ComputerName} has no node key or the data plane is down.");
        }

        PeerPingProbeResult probe;
        try
        {
            // The timeout comes from the caller in milliseconds; for example, 2000 waits two
            // seconds.
            var reply = await node.PingAsync(TimeSpan.FromMilliseconds(timeoutMilliseconds), cancellationToken);
            probe = PeerPingProbeResult.Reachable(reply.TransportKind, reply.TransportEndpoint, reply.RoundTripTimeMilliseconds);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or InvalidOperationException)
        {
            // An InvalidOperationException keeps its own message. A timeout or a cancellation is
            // reported as no answer within the given milliseconds.
            probe = PeerPingProbeResult.TimedOut(ex is InvalidOperationException ? ex.Message : $"No answer from {peer.ComputerName} within {timeoutMilliseconds} ms.");
        }

        if (!probe.Success)
        {
            return DaemonCommandResult.Failed("timeout", probe.Error ?? "No answer.");
        }

        return new DaemonCommandResult
        {
            Success = true,
            Ping = new DaemonPingSnapshot
            {
                RoundTripTimeMilliseconds = probe.RoundTripTimeMilliseconds,
                DisplayName = peer.ComputerName,
                AssignedIp = peer.AssignedIp,
                TransportKind = probe.TransportKind,
                TransportEndpoint = probe.TransportEndpoint,
            },
        };
    }

    /// <summary>
    /// Matches an exact assigned IP first, so an IP wins over a peer whose name equals the same
    /// text. It then matches name or client id, ignoring case. A null target is treated as empty,
    /// and surrounding spaces are trimmed. When several peers share a name, the first one in the
    /// dictionary's enumeration wins.
    /// </summary>
    private static NodeMapPeer? FindPeer(NodeMapState map, string target)
    {
        var wanted = (target ?? string.Empty).Trim();
        return map.Peers.Values.FirstOrDefault(p => p.AssignedIp == wanted)
            ?? map.Peers.Values.FirstOrDefault(p => string.Equals(p.ComputerName, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.ClientId, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The network's rules as the node map carries them, with the identities the rules select on.</summary>
    public Task<DaemonCommandResult> GetAclsAsync(CancellationToken cancellationToken)
    {
        var snapshot = new DaemonAclSnapshot();
        if (membership.Current is { } map)
        {
            snapshot.Networks.Add(new DaemonNetworkAclSnapshot
            {
                NetworkId = map.NetworkId,
                NetworkName = map.NetworkName,
                InboundRules = ParseRules(map.InboundAclJson),
                OutboundRules = ParseRules(map.OutboundAclJson),
                Self = ToIdentity(map.Self),
                Members = map.Peers.Values.Select(ToIdentity).ToList(),
            });
        }

        return Task.FromResult(new DaemonCommandResult { Success = true, Acls = snapshot });
    }

    /// <summary>
    /// Empty, whitespace or malformed ACL JSON, and a JSON null, all give an empty list. A bad rule
    /// set therefore shows as no rules instead of failing the command; a parse error is only
    /// logged.
    /// </summary>
    private List<AclRuleJsonModel> ParseRules(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize(json, TapClientJsonSerializerContext.Default.ListAclRuleJsonModel) ?? [];
        }
        catch (JsonException ex)
        {
            logger.LogWarning("The node map's ACL JSON does not parse: {Message}", ex.Message);
            return [];
        }
    }

    /// <summary>
    /// Tags are copied into a new list, so the snapshot does not share the peer's collection.
    /// </summary>
    private static DaemonAclDeviceIdentitySnapshot ToIdentity(NodeMapPeer peer) => new()
    {
        ClientId = peer.ClientId,
        Name = peer.ComputerName,
        AssignedIp = peer.AssignedIp,
        Tags = peer.Tags.ToList(),
    };
}
