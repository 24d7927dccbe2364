/*
 * Daemon status as one JSON object: registration and data-plane flags, a group of exit-point flags
 * and identifiers, the connectable devices, and the network id, assigned address and user email.
 */
using System.Text.Json.Serialization;

namespace Melmera.Daemon;

internal sealed class DaemonStatusSnapshot
{
    [JsonPropertyName("aclPolicyLoaded")]
    public bool AclPolicyLoaded { get; set; }

    [JsonPropertyName("isRegistered")]
    public bool IsRegistered { get; set; }

    [JsonPropertyName("isDataPlaneActive")]
    public bool IsDataPlaneActive { get; set; }

    [JsonPropertyName("exitPointAdvertised")]
    public bool ExitPointAdvertised { get; set; }

    [JsonPropertyName("exitPointApproved")]
    public bool ExitPointApproved { get; set; }

    /// <summary>
    /// Each exit-point flag is its own bool, and nothing in this type stops forwarding from reading
    /// true while approval reads false.
    /// </summary>
    [JsonPropertyName("exitPointForwardingActive")]
    public bool ExitPointForwardingActive { get; set; }

    [JsonPropertyName("exitPointMandatory")]
    public bool ExitPointMandatory { get; set; }

    [JsonPropertyName("exitPointFailOpen")]
    public bool ExitPointFailOpen { get; set; }

    [JsonPropertyName("exitPointAllowLan")]
    public bool ExitPointAllowLan { get; set; }

    [JsonPropertyName("exitPointRoutesActive")]
    public bool ExitPointRoutesActive { get; set; }

    /// <summary>
    /// Starts empty, so having no connectable devices serializes as [] rather than null.
    /// </summary>
    [JsonPropertyName("connectableDevices")]
    public List<DaemonConnectableDeviceSnapshot> ConnectableDevices { get; set; } = [];

    [JsonPropertyName("networkId")]
    public string NetworkId { get; set; } = string.Empty;

    [JsonPropertyName("assignedIp")]
    public string AssignedIp { get; set; } = string.Empty;

    [JsonPropertyName("userEmail")]
    public string UserEmail { get; set; } = string.Empty;

    [JsonPropertyName("exitPointClientId")]
    public string ExitPointClientId { get; set; } = string.Empty;

    [JsonPropertyName("exitPointName")]
    public string ExitPointName { get; set; } = string.Empty;

    [JsonPropertyName("exitPointIp")]
    public string ExitPointIp { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other flags, WantRunning and AutoUpdateEnabled start true, so a status built with
    /// new() and left unfilled reports both as on while every other flag reads false.
    /// </summary>
    [JsonPropertyName("wantRunning")]
    public bool WantRunning { get; set; } = true;

    [JsonPropertyName("autoUpdateEnabled")]
    public bool AutoUpdateEnabled { get; set; } = true;
}
