// Stand-in for the Melmera control plane (stubs/): its in-memory state, seeded from seed.json.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlPlane.Contracts.V1;
using Google.Protobuf;

namespace Melmera.Stubs.ControlPlane;

public sealed class SeedFile
{
    public List<RelaySeed> Relays { get; set; } = [];
    public List<UserSeed> Users { get; set; } = [];
    public string LoginLinkUser { get; set; } = string.Empty;
    public List<NetworkSeed> Networks { get; set; } = [];
    public List<AuthKeySeed> AuthKeys { get; set; } = [];
}

public sealed record RelaySeed(string RelayId, string Host, string Region);

public sealed record UserSeed(string Email, string DisplayName, List<string> Networks);

public sealed record AuthKeySeed(string Key, string NetworkId, string User);

public sealed class NetworkSeed
{
    public string NetworkId { get; set; } = string.Empty;
    public string NetworkName { get; set; } = string.Empty;
    public string Subnet { get; set; } = string.Empty;
    public JsonNode? AclJson { get; set; }
    public JsonNode? ShadowingAclJson { get; set; }
    public PolicySeed Policy { get; set; } = new();
    public bool ApproveExitPoints { get; set; }
    public ExitPointDirectiveSeed? ExitPointDirective { get; set; }
    public bool PendingUpdate { get; set; }
}

/// <summary>The administrator's exit-point directive; the exit point is named by its member name.</summary>
public sealed record ExitPointDirectiveSeed(bool Mandatory, string ExitPoint, bool FailOpen);

public sealed class PolicySeed
{
    public bool AutoUpdateEnabled { get; set; }
    public bool AllowShadowing { get; set; }
    public bool ActivityLogsEnabled { get; set; }
    public string UpdateWindowTime { get; set; } = string.Empty;
    public string UpdateWindowTimeZone { get; set; } = string.Empty;
}

/// <summary>A registered device.</summary>
public sealed class Device
{
    public required string ClientId { get; init; }
    public required byte[] PublicKey { get; init; }
    public required string ComputerName { get; init; }
    public ByteString NodePublicKey { get; set; } = ByteString.Empty;
}

/// <summary>A device's membership in a network.</summary>
public sealed class Member
{
    public required string ClientId { get; init; }
    public required string Name { get; init; }
    public required string AssignedIp { get; init; }
    public ByteString NodePublicKey { get; set; } = ByteString.Empty;
    public string RelayId { get; set; } = string.Empty;
    public bool AdvertiseExitPoint { get; set; }
    public int OpenStreams { get; set; }
}

public sealed record Session(string Token, string ClientId, string UserEmail, string NetworkId, DateTimeOffset ExpiresAt);

public sealed record Challenge(string ClientId, byte[] PublicKey, byte[] Nonce, DateTimeOffset ExpiresAt, string ComputerName, ByteString NodePublicKey);

public sealed class LoginLink
{
    public required string Code { get; init; }
    public required string ClientId { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public Session? Session { get; set; }
}

/// <summary>Everything the stand-in knows; one lock guards it, and <see cref="Changed"/> wakes the node map streams.</summary>
public sealed class ControlPlaneState
{
    public readonly object Sync = new();
    public readonly Dictionary<string, Device> Devices = new();
    public readonly Dictionary<string, Challenge> Challenges = new();
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly Dictionary<string, LoginLink> Links = new();
    public readonly Dictionary<string, Dictionary<string, Member>> Members = new();
    public long FlowsReceived;
    public long AuditRecordsReceived;

    public ControlPlaneState(SeedFile seed, string webBaseUrl)
    {
        Seed = seed;
        WebBaseUrl = webBaseUrl.TrimEnd('/');
        foreach (var network in seed.Networks)
        {
            Members[network.NetworkId] = new Dictionary<string, Member>();
        }
    }

    public SeedFile Seed { get; }

    public string WebBaseUrl { get; }

    /// <summary>Raised (outside the lock) when a network's members change.</summary>
    public event Action<string>? Changed;

    public static SeedFile LoadSeed(string path) =>
        JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
        ?? throw new InvalidDataException($"Empty seed file {path}.");

    public void NotifyChanged(string networkId) => Changed?.Invoke(networkId);

    public NetworkSeed Network(string networkId) => Seed.Networks.First(n => n.NetworkId == networkId);

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>Adds the device to the network (once), with the next free address of the network's subnet. Caller holds the lock.</summary>
    public Member Join(string networkId, Device device, string suggestedName)
    {
        var members = Members[networkId];
        if (members.TryGetValue(device.ClientId, out var existing))
        {
            existing.NodePublicKey = device.NodePublicKey;
            return existing;
        }

        var name = string.IsNullOrWhiteSpace(suggestedName) ? device.ComputerName : suggestedName.Trim();
        var baseName = name;
        for (var i = 2; members.Values.Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); i++)
        {
            name = $"{baseName}-{i}";
        }

        var member = new Member
        {
            ClientId = device.ClientId,
            Name = name,
            AssignedIp = NextAddress(Network(networkId).Subnet, members.Values.Select(m => m.AssignedIp).ToHashSet()),
            NodePublicKey = device.NodePublicKey,
            RelayId = Seed.Relays.FirstOrDefault()?.RelayId ?? string.Empty,
        };
        members[device.ClientId] = member;
        return member;
    }

    private static string NextAddress(string subnet, HashSet<string> used)
    {
        var parts = subnet.Split('/');
        var bytes = IPAddress.Parse(parts[0]).GetAddressBytes();
        var network = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        var size = 1u << (32 - int.Parse(parts[1]));
        for (var host = 1u; host < size - 1; host++)
        {
            var value = network + host;
            var candidate = new IPAddress(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }).ToString();
            if (!used.Contains(candidate))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException($"Subnet {subnet} is full.");
    }

    public NodeMapPeer ToPeer(string networkId, Member member) => new()
    {
        ClientId = member.ClientId,
        ComputerName = member.Name,
        AssignedIp = member.AssignedIp,
        NodePublicKey = member.NodePublicKey,
        CurrentRelayId = member.RelayId,
        Online = member.OpenStreams > 0,
        ExitPoint = member.AdvertiseExitPoint && Network(networkId).ApproveExitPoints,
    };

    /// <summary>The full node map of <paramref name="networkId"/> as <paramref name="clientId"/> sees it. Caller holds the lock.</summary>
    public NodeMapSnapshot Snapshot(string networkId, string clientId)
    {
        var network = Network(networkId);
        var members = Members[networkId];
        var snapshot = new NodeMapSnapshot
        {
            NetworkId = network.NetworkId,
            NetworkName = network.NetworkName,
            InboundAclJson = network.AclJson?.ToJsonString() ?? string.Empty,
            OutboundAclJson = network.AclJson?.ToJsonString() ?? string.Empty,
            InboundShadowingAclJson = network.ShadowingAclJson?.ToJsonString() ?? string.Empty,
            OutboundShadowingAclJson = network.ShadowingAclJson?.ToJsonString() ?? string.Empty,
            GeneratedAt = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
            Policy = new NodeMapPolicyUpdate
            {
                AutoUpdateEnabled = network.Policy.AutoUpdateEnabled,
                AllowShadowing = network.Policy.AllowShadowing,
                ActivityLogsEnabled = network.Policy.ActivityLogsEnabled,
                UpdateWindowTime = network.Policy.UpdateWindowTime,
                UpdateWindowTimeZone = network.Policy.UpdateWindowTimeZone,
            },
            Self = members.TryGetValue(clientId, out var self) ? ToPeer(networkId, self) : new NodeMapPeer(),
            ExitPointDirective = Directive(network, members),
            PendingUpdate = network.PendingUpdate,
            HeartbeatIntervalSeconds = 15,
        };
        snapshot.Peers.AddRange(members.Values.Where(m => m.ClientId != clientId).Select(m => ToPeer(networkId, m)));
        snapshot.Relays.AddRange(Seed.Relays.Select(r => new RelayInfo { RelayId = r.RelayId, Host = r.Host, Region = r.Region }));
        return snapshot;
    }

    /// <summary>The network's directive, its exit point resolved to that member's client id once it has joined.</summary>
    private static NodeMapExitPointDirective Directive(NetworkSeed network, Dictionary<string, Member> members) =>
        network.ExitPointDirective is { } directive
            ? new NodeMapExitPointDirective
            {
                Mandatory = directive.Mandatory,
                ExitPointClientId = members.Values.FirstOrDefault(m => string.Equals(m.Name, directive.ExitPoint, StringComparison.OrdinalIgnoreCase))?.ClientId ?? string.Empty,
                FailOpen = directive.FailOpen,
            }
            : new NodeMapExitPointDirective();
}
