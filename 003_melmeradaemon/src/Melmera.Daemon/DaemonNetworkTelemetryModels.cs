/*
 * Holds one network's telemetry as JSON: local identity and DNS names, relay state, local
 * endpoints and NAT type, and a nested list of per-peer snapshots. Every string and list starts
 * empty, so a snapshot that is never filled serializes with "" and [] rather than null.
 */
using System.Text.Json.Serialization;

namespace Melmera.Daemon;

internal sealed class DaemonNetworkTelemetrySnapshot
{
    [JsonPropertyName("nameInNetwork")]
    public string NameInNetwork { get; set; } = string.Empty;

    [JsonPropertyName("machineName")]
    public string MachineName { get; set; } = string.Empty;

    [JsonPropertyName("networkId")]
    public string NetworkId { get; set; } = string.Empty;

    [JsonPropertyName("networkName")]
    public string NetworkName { get; set; } = string.Empty;

    [JsonPropertyName("dnsFqdn")]
    public string DnsFqdn { get; set; } = string.Empty;

    [JsonPropertyName("dnsShort")]
    public string DnsShort { get; set; } = string.Empty;

    /// <summary>
    /// Stored as an int even though UDP ports fit in 0–65535, and it reads 0 when never set.
    /// </summary>
    [JsonPropertyName("localUdpPort")]
    public int LocalUdpPort { get; set; }

    [JsonPropertyName("relayConnected")]
    public bool RelayConnected { get; set; }

    [JsonPropertyName("relayRegion")]
    public string RelayRegion { get; set; } = string.Empty;

    /// <summary>
    /// Set apart from Peers, and nothing here keeps this count equal to that list's length.
    /// </summary>
    [JsonPropertyName("peerCount")]
    public int PeerCount { get; set; }

    [JsonPropertyName("localFingerprint")]
    public string LocalFingerprint { get; set; } = string.Empty;

    [JsonPropertyName("relayEndpoint")]
    public string RelayEndpoint { get; set; } = string.Empty;

    [JsonPropertyName("localEndpoints")]
    public List<string> LocalEndpoints { get; set; } = [];

    [JsonPropertyName("localNatType")]
    public string LocalNatType { get; set; } = string.Empty;

    [JsonPropertyName("peers")]
    public List<DaemonPeerTelemetrySnapshot> Peers { get; set; } = [];
}
