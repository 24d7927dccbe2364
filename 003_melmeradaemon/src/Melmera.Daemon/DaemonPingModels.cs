/*
 * Result of one ping as JSON: the round-trip time in milliseconds as a double, so fractions are
 * kept, plus the target's name, address and the transport used.
 */
using System.Text.Json.Serialization;

namespace Melmera.Daemon;

internal sealed class DaemonPingSnapshot
{
    [JsonPropertyName("roundTripTimeMilliseconds")]
    public double RoundTripTimeMilliseconds { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("assignedIp")]
    public string AssignedIp { get; set; } = string.Empty;

    [JsonPropertyName("transportKind")]
    public string TransportKind { get; set; } = string.Empty;

    [JsonPropertyName("transportEndpoint")]
    public string TransportEndpoint { get; set; } = string.Empty;
}
