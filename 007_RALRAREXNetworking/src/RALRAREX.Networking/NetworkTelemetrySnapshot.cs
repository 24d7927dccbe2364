using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALRAREX.Networking;

/// <summary>
/// Represents a round-trip-time (RTT) measurement for a network node, with metadata about its transport
/// characteristics.
/// </summary>
/// <param name="TransportKind">The type of transport used for the measurement.</param>
/// <param name="TransportEndpoint">The network endpoint (typically an IP address and port) through which the node was reached.</param>
/// <param name="RoundTripTimeMilliseconds">The measured round-trip time, in milliseconds, for a message to travel to the node and back.</param>
public sealed record NodePingResult(
    string TransportKind,
    string TransportEndpoint,
    double RoundTripTimeMilliseconds);

/// <summary>
/// Represents a snapshot of comprehensive network telemetry information for a node, including connectivity status,
/// transport details, performance metrics, and peer-level insights.
/// </summary>
/// <remarks>Use this record to retrieve a point-in-time overview of node network health and configuration, such
/// as relay connectivity, local and peer network characteristics, and performance statistics. All properties are
/// suitable for diagnostics, monitoring, or operational dashboards. The data reflects the state at the time of capture
/// and may change after retrieval.</remarks>
/// <param name="LocalFingerprint">The unique identifier for the local node, used to distinguish it from other peers in the network.</param>
/// <param name="LocalUdpPort">The UDP port number on which the local node is listening for incoming connections.</param>
/// <param name="RelayConnected">Indicates whether the local node is currently connected to a relay server.</param>
/// <param name="RelayEndpoint">The network endpoint (such as an IP address and port) of the connected relay server, if any.</param>
/// <param name="RelayFramesSent">The total number of frames sent to the relay server.</param>
/// <param name="RelayFramesReceived">The total number of frames received from the relay server.</param>
/// <param name="RelaySendTimeouts">The number of times sending data to the relay server has timed out.</param>
/// <param name="RelayConsecutiveConnectFailures">The number of consecutive failed attempts to connect to the relay server.</param>
/// <param name="LocalNatType">The detected Network Address Translation (NAT) type for the local node.</param>
/// <param name="LocalEndpoints">A list of network endpoints (IP address and port combinations) associated with the local node.</param>
/// <param name="Capabilities">A snapshot of the local node's connectivity capabilities.</param>
/// <param name="PeerCount">The number of peer nodes currently known to the local node.</param>
/// <param name="Peers">A list of network telemetry snapshots for each known peer node, providing detailed information about their connectivity and performance.</param>
public sealed record NetworkTelemetrySnapshot(
    [property: JsonPropertyName("localFingerprint")] string LocalFingerprint,
    [property: JsonPropertyName("localUdpPort")] int LocalUdpPort,
    [property: JsonPropertyName("relayConnected")] bool RelayConnected,
    [property: JsonPropertyName("relayEndpoint")] string RelayEndpoint,
    [property: JsonPropertyName("relayFramesSent")] long RelayFramesSent,
    [property: JsonPropertyName("relayFramesReceived")] long RelayFramesReceived,
    [property: JsonPropertyName("relaySendTimeouts")] long RelaySendTimeouts,
    [property: JsonPropertyName("relayConsecutiveConnectFailures")] int RelayConsecutiveConnectFailures,
    [property: JsonPropertyName("localNatType")] string LocalNatType,
    [property: JsonPropertyName("localEndpoints")] List<string> LocalEndpoints,
    [property: JsonPropertyName("capabilities")] ConnectivityCapabilitiesSnapshot Capabilities,
    [property: JsonPropertyName("peerCount")] int PeerCount,
    [property: JsonPropertyName("peers")] List<NodeTelemetrySnapshot> Peers);

/// <summary>
/// Represents a snapshot of telemetry data for a node in the network.
/// </summary>
/// <param name="PeerFingerprint">The unique fingerprint identifying the peer node.</param>
/// <param name="State">The current state of the node as reported in the telemetry snapshot.</param>
/// <param name="Transport">The transport protocol used by the node for communication.</param>
/// <param name="TransportEndpoint">The network endpoint (such as an IP address and port) used by the node for transport.</param>
/// <param name="RoundTripTimeMs">The measured round-trip time in milliseconds for communication with the node.</param>
/// <param name="UptimeSeconds">The uptime of the node, in seconds.</param>
/// <param name="HandshakeEstablished">A value indicating whether the handshake process has been successfully completed.</param>
/// <param name="UdpCandidateCount">The number of UDP candidate endpoints discovered for the node.</param>
/// <param name="RelayCandidateCount">The number of relay candidate endpoints available for the node.</param>
/// <param name="NatType">The detected network address translation (NAT) type for the node.</param>
/// <param name="PreferredRelay">The preferred relay endpoint for the node, if one is designated.</param>
/// <param name="UdpActiveEndpoint">The currently active UDP endpoint used for communication, if any.</param>
/// <param name="UdpLastRttMs">The last measured round-trip time in milliseconds for the active UDP endpoint.</param>
public sealed record NodeTelemetrySnapshot(
    [property: JsonPropertyName("peerFingerprint")] string PeerFingerprint,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("transport")] string Transport,
    [property: JsonPropertyName("transportEndpoint")] string TransportEndpoint,
    [property: JsonPropertyName("roundTripTimeMs")] double RoundTripTimeMs,
    [property: JsonPropertyName("uptimeSeconds")] double UptimeSeconds,
    [property: JsonPropertyName("handshakeEstablished")] bool HandshakeEstablished,
    [property: JsonPropertyName("udpCandidateCount")] int UdpCandidateCount,
    [property: JsonPropertyName("relayCandidateCount")] int RelayCandidateCount,
    [property: JsonPropertyName("natType")] string NatType,
    [property: JsonPropertyName("preferredRelay")] string PreferredRelay,
    [property: JsonPropertyName("udpActiveEndpoint")] string UdpActiveEndpoint,
    [property: JsonPropertyName("udpLastRttMs")] double UdpLastRttMs);
