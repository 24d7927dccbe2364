/*
 * Describes one network membership as JSON: the network's id and name, this member's name and
 * address in it, its connection and activity state, and when it was last seen.
 */
using System.Text.Json.Serialization;

namespace Melmera.Daemon;

internal sealed class DaemonMembershipSnapshot
{
    [JsonPropertyName("networkId")]
    public string NetworkId { get; set; } = string.Empty;

    [JsonPropertyName("networkName")]
    public string NetworkName { get; set; } = string.Empty;

    [JsonPropertyName("nameInNetwork")]
    public string NameInNetwork { get; set; } = string.Empty;

    [JsonPropertyName("assignedIp")]
    public string AssignedIp { get; set; } = string.Empty;

    /// <summary>
    /// IsConnected and IsActive are separate flags, and nothing in this type ties one to the other.
    /// </summary>
    [JsonPropertyName("isConnected")]
    public bool IsConnected { get; set; }

    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an unset time stays null rather than the DateTimeOffset default, and
    /// System.Text.Json writes a set value as ISO 8601 text.
    /// </summary>
    [JsonPropertyName("lastSeenAtUtc")]
    public DateTimeOffset? LastSeenAtUtc { get; set; }

    [JsonPropertyName("hasDeviceMembership")]
    public bool HasDeviceMembership { get; set; }
}
