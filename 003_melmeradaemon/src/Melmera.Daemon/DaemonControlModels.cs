/*
 * Defines the JSON shapes exchanged over the daemon control channel. Each request carries a
 * command name plus the optional fields that command uses; unused fields stay null. Each response
 * carries success, an error code and message, and the one payload member that fits the command.
 * Most string and list members default to empty values instead of null, so code reading them can
 * test Length or iterate without null checks.
 */
using System.Text.Json.Serialization;

namespace Melmera.Daemon;

/// <summary>One control-channel request, as the daemon reads it (newline-terminated JSON).</summary>
internal sealed class DaemonControlRequest
{
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Target carries the ping target, the "on"/"off" value for exit_point_advertise, the device
    /// for exit_point_use, and the device for shadow_list_sessions and shadow_start.
    /// </summary>
    [JsonPropertyName("target")]
    public string? Target { get; set; }

    /// <summary>
    /// Sent only by ping; the CLI defaults it to 3000 ms.
    /// </summary>
    [JsonPropertyName("timeoutMilliseconds")]
    public int? TimeoutMilliseconds { get; set; }

    [JsonPropertyName("debugLogs")]
    public bool? DebugLogs { get; set; }

    [JsonPropertyName("authKey")]
    public string? AuthKey { get; set; }

    /// <summary>
    /// Used by login_with_auth_key to choose a network and by swap_network as the network to switch
    /// to.
    /// </summary>
    [JsonPropertyName("networkId")]
    public string? NetworkId { get; set; }

    /// <summary>
    /// A session on the target machine, as listed by shadow_list_sessions; a 32-bit value like
    /// DaemonShadowSessionInfo.SessionId.
    /// </summary>
    [JsonPropertyName("shadowTargetSessionId")]
    public uint? ShadowTargetSessionId { get; set; }

    [JsonPropertyName("shadowWantControl")]
    public bool? ShadowWantControl { get; set; }

    [JsonPropertyName("shadowCaptureAlgorithm")]
    public string? ShadowCaptureAlgorithm { get; set; }

    /// <summary>
    /// The id returned by shadow_start in DaemonShadowSnapshot.ShadowSessionId, sent back with
    /// shadow_stop.
    /// </summary>
    [JsonPropertyName("shadowSessionId")]
    public ulong? ShadowSessionId { get; set; }
}

/// <summary>The daemon's answer; the member matching the command is filled.</summary>
internal sealed class DaemonControlResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// A machine-readable failure reason. The CLI treats "timeout" as a lost ping rather than an
    /// error and prints "failed" when no code is given.
    /// </summary>
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("status")]
    public DaemonStatusSnapshot? Status { get; set; }

    [JsonPropertyName("ping")]
    public DaemonPingSnapshot? Ping { get; set; }

    [JsonPropertyName("acls")]
    public DaemonAclSnapshot? Acls { get; set; }

    [JsonPropertyName("telemetry")]
    public DaemonNetworkTelemetrySnapshot? Telemetry { get; set; }

    [JsonPropertyName("login")]
    public DaemonLoginSnapshot? Login { get; set; }

    [JsonPropertyName("memberships")]
    public List<DaemonMembershipSnapshot>? Memberships { get; set; }

    [JsonPropertyName("shadow")]
    public DaemonShadowSnapshot? Shadow { get; set; }
}

/// <summary>
/// One device the local machine can reach; the CLI's peer table and ping --all read AssignedIp,
/// ComputerName and Online from it.
/// </summary>
internal sealed class DaemonConnectableDeviceSnapshot
{
    [JsonPropertyName("networkId")]
    public string NetworkId { get; set; } = string.Empty;

    [JsonPropertyName("networkName")]
    public string NetworkName { get; set; } = string.Empty;

    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = string.Empty;

    [JsonPropertyName("computerName")]
    public string ComputerName { get; set; } = string.Empty;

    [JsonPropertyName("hostName")]
    public string HostName { get; set; } = string.Empty;

    [JsonPropertyName("fqdn")]
    public string Fqdn { get; set; } = string.Empty;

    [JsonPropertyName("assignedIp")]
    public string AssignedIp { get; set; } = string.Empty;

    [JsonPropertyName("online")]
    public bool Online { get; set; }

    [JsonPropertyName("exitPoint")]
    public bool ExitPoint { get; set; }

    /// <summary>
    /// Null when the daemon has no connection details, in which case "peers --status" prints none.
    /// </summary>
    [JsonPropertyName("connectionStatus")]
    public DaemonNodeConnectionStatusSnapshot? ConnectionStatus { get; set; }
}

internal sealed class DaemonNodeConnectionStatusSnapshot
{
    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = string.Empty;

    [JsonPropertyName("roundTripTimeMilliseconds")]
    public double RoundTripTimeMilliseconds { get; set; }
}

/// <summary>
/// ACL data for one network; a query whose destination has Self's assigned IP is checked against
/// InboundRules, and any other destination against OutboundRules.
/// </summary>
internal sealed class DaemonNetworkAclSnapshot
{
    [JsonPropertyName("networkId")]
    public string NetworkId { get; set; } = string.Empty;

    [JsonPropertyName("networkName")]
    public string NetworkName { get; set; } = string.Empty;

    [JsonPropertyName("inboundRules")]
    public List<AclRuleJsonModel> InboundRules { get; set; } = [];

    [JsonPropertyName("outboundRules")]
    public List<AclRuleJsonModel> OutboundRules { get; set; } = [];

    /// <summary>
    /// This device's own identity, which defaults to an empty identity rather than null.
    /// </summary>
    [JsonPropertyName("self")]
    public DaemonAclDeviceIdentitySnapshot Self { get; set; } = new();

    [JsonPropertyName("members")]
    public List<DaemonAclDeviceIdentitySnapshot> Members { get; set; } = [];
}

internal sealed class DaemonAclDeviceIdentitySnapshot
{
    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("assignedIp")]
    public string AssignedIp { get; set; } = string.Empty;

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = [];
}

/// <summary>The verdict of an ACL query: which rule matched, and why.</summary>
internal sealed class DaemonAclQueryResult
{
    /// <summary>
    /// In text mode only Allowed and MatchReason are printed; the JSON output carries every member.
    /// </summary>
    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }

    [JsonPropertyName("matchedRuleLabel")]
    public string? MatchedRuleLabel { get; set; }

    [JsonPropertyName("matchReason")]
    public string MatchReason { get; set; } = string.Empty;

    [JsonPropertyName("evaluationReason")]
    public string EvaluationReason { get; set; } = string.Empty;
}

internal sealed class DaemonPeerTelemetrySnapshot
{
    [JsonPropertyName("overlayIp")]
    public string OverlayIp { get; set; } = string.Empty;

    [JsonPropertyName("peerName")]
    public string PeerName { get; set; } = string.Empty;

    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; set; } = string.Empty;

    [JsonPropertyName("pathState")]
    public string PathState { get; set; } = string.Empty;

    [JsonPropertyName("transport")]
    public string Transport { get; set; } = string.Empty;

    [JsonPropertyName("transportEndpoint")]
    public string TransportEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// Null when no latency has been measured; the telemetry table then shows "-".
    /// </summary>
    [JsonPropertyName("latencyMs")]
    public int? LatencyMs { get; set; }
}

/// <summary>
/// Holds the answer to both shadow_list_sessions and shadow_start. A ShadowSessionId of 0 marks a
/// list answer, and a nonzero id marks a started session with its size, view pipe and control
/// grant.
/// </summary>
internal sealed class DaemonShadowSnapshot
{
    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }

    /// <summary>
    /// Printed only when Allowed is false.
    /// </summary>
    [JsonPropertyName("denyReason")]
    public string DenyReason { get; set; } = string.Empty;

    [JsonPropertyName("controlAllowed")]
    public bool ControlAllowed { get; set; }

    [JsonPropertyName("consentRequired")]
    public bool ConsentRequired { get; set; }

    [JsonPropertyName("sessions")]
    public List<DaemonShadowSessionInfo> Sessions { get; set; } = [];

    [JsonPropertyName("shadowSessionId")]
    public ulong ShadowSessionId { get; set; }

    [JsonPropertyName("viewPipeName")]
    public string ViewPipeName { get; set; } = string.Empty;

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("controlGranted")]
    public bool ControlGranted { get; set; }
}

internal sealed class DaemonShadowSessionInfo
{
    [JsonPropertyName("sessionId")]
    public uint SessionId { get; set; }

    [JsonPropertyName("sessionType")]
    public string SessionType { get; set; } = string.Empty;

    [JsonPropertyName("userName")]
    public string UserName { get; set; } = string.Empty;

    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;
}
