/*
 * Plain data types whose wire names are pinned by attribute, so renaming a C# property does not
 * change the JSON. A request carries a command name plus optional arguments. Most arguments are
 * nullable, so a field the client leaves out reads as null rather than as a type default. A
 * response carries a success flag, a code with an error or a message, and optional snapshot slots.
 * DaemonCommandResult holds the same fields without wire names. The snapshot classes nest: status
 * holds connectable devices, ACLs hold per-network rules and identities, telemetry holds peers,
 * and shadow holds desktop sessions.
 */
using System.Text.Json.Serialization;

// The daemon's control-channel request and response, and the snapshots they carry (global namespace, as the
// JSON context names them). One newline-terminated JSON request per connection, one response.

internal sealed class DaemonControlRequest
{
    /// <summary>
    /// Starts as an empty string, so a request with no "command" field deserializes with Command
    /// equal to "" rather than null.
    /// </summary>
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    [JsonPropertyName("target")]
    public string? Target { get; set; }

    /// <summary>
    /// Nullable here, but ITapClientControlApi.PingAsync takes a plain int, so a missing value has
    /// to be replaced before that call.
    /// </summary>
    [JsonPropertyName("timeoutMilliseconds")]
    public int? TimeoutMilliseconds { get; set; }

    /// <summary>
    /// Same bool? shape as the debugLogs parameter of ConfigureAsync, so "not given" can travel
    /// through as null.
    /// </summary>
    [JsonPropertyName("debugLogs")]
    public bool? DebugLogs { get; set; }

    /// <summary>
    /// LoginWithAuthKeyAsync takes a non-null string, so a null here must be rejected or replaced
    /// before the call; networkId stays nullable there.
    /// </summary>
    [JsonPropertyName("authKey")]
    public string? AuthKey { get; set; }

    [JsonPropertyName("networkId")]
    public string? NetworkId { get; set; }

    /// <summary>
    /// uint? on the wire against the plain uint targetSessionId of ShadowStartAsync; it is the same
    /// type as DaemonShadowSessionInfo.SessionId, the id a session listing reports.
    /// </summary>
    [JsonPropertyName("shadowTargetSessionId")]
    public uint? ShadowTargetSessionId { get; set; }

    /// <summary>
    /// Nullable, while ShadowStartAsync takes a plain bool wantControl.
    /// </summary>
    [JsonPropertyName("shadowWantControl")]
    public bool? ShadowWantControl { get; set; }

    [JsonPropertyName("shadowCaptureAlgorithm")]
    public string? ShadowCaptureAlgorithm { get; set; }

    /// <summary>
    /// Same ulong width as DaemonShadowSnapshot.ShadowSessionId and the ShadowStopAsync parameter.
    /// </summary>
    [JsonPropertyName("shadowSessionId")]
    public ulong? ShadowSessionId { get; set; }

    /// <summary>Set by the server from the connection, never read from the wire.</summary>
    [JsonIgnore]
    public string? CallerSid { get; set; }
}

/// <summary>
/// Has the same fields as DaemonCommandResult, with wire names added. A field added to
/// DaemonCommandResult reaches the client only if it is also added here.
/// </summary>
internal sealed class DaemonControlResponse
{
    /// <summary>
    /// Defaults to false, so a response built without setting it reports failure.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Failed fills Code and Error together. Message has no factory here.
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
    public DaemonTelemetrySnapshot? Telemetry { get; set; }

    [JsonPropertyName("login")]
    public DaemonLoginSnapshot? Login { get; set; }

    /// <summary>
    /// Unlike the lists inside the snapshots, this list has no initializer and stays null until a
    /// command sets it.
    /// </summary>
    [JsonPropertyName("memberships")]
    public List<DaemonMembershipSnapshot>? Memberships { get; set; }

    [JsonPropertyName("shadow")]
    public DaemonShadowSnapshot? Shadow { get; set; }
}

/// <summary>What a control-API call returns; the processor copies it into a <see cref="DaemonControlResponse"/>.</summary>
internal sealed class DaemonCommandResult
{
    public bool Success { get; set; }
    public string? Code { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public DaemonStatusSnapshot? Status { get; set; }
    public DaemonPingSnapshot? Ping { get; set; }
    public DaemonAclSnapshot? Acls { get; set; }
    public DaemonTelemetrySnapshot? Telemetry { get; set; }
    public DaemonLoginSnapshot? Login { get; set; }
    public List<DaemonMembershipSnapshot>? Memberships { get; set; }
    public DaemonShadowSnapshot? Shadow { get; set; }

    /// <summary>
    /// Leaves every snapshot slot null. For example, Failed(c, e) gives Success false, Code c,
    /// Error e, and nothing else set.
    /// </summary>
    public static DaemonCommandResult Failed(string code, string error) => new() { Success = false, Code = code, Error = error };
}

/// <summary>
/// Strings start as "" and lists as empty, so a snapshot made with new() serializes every field
/// without nulls.
/// </summary>
internal sealed class DaemonStatusSnapshot
{
    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = string.Empty;

    [JsonPropertyName("isRegistered")]
    public bool IsRegistered { get; set; }

    [JsonPropertyName("isTagged")]
    public bool IsTagged { get; set; }

    [JsonPropertyName("networkId")]
    public string NetworkId { get; set; } = string.Empty;

    [JsonPropertyName("networkIds")]
    public List<string> NetworkIds { get; set; } = [];

    [JsonPropertyName("membershipState")]
    public string MembershipState { get; set; } = string.Empty;

    [JsonPropertyName("joinStatus")]
    public string JoinStatus { get; set; } = string.Empty;

    [JsonPropertyName("assignedIp")]
    public string AssignedIp { get; set; } = string.Empty;

    [JsonPropertyName("assignedIps")]
    public List<string> AssignedIps { get; set; } = [];

    [JsonPropertyName("isDataPlaneActive")]
    public bool IsDataPlaneActive { get; set; }

    [JsonPropertyName("aclPolicyLoaded")]
    public bool AclPolicyLoaded { get; set; }

    [JsonPropertyName("connectableDevices")]
    public List<ConnectableDeviceSnapshot> ConnectableDevices { get; set; } = [];

    /// <summary>
    /// Has no initializer, so an unset value is the default DateTimeOffset rather than the current
    /// time.
    /// </summary>
    [JsonPropertyName("updatedAtUtc")]
    public DateTimeOffset UpdatedAtUtc { get; set; }

    /// <summary>
    /// Defaults to true rather than false, so a snapshot that never sets it reports the daemon as
    /// wanting to run.
    /// </summary>
    [JsonPropertyName("wantRunning")]
    public bool WantRunning { get; set; } = true;

    [JsonPropertyName("userEmail")]
    public string UserEmail { get; set; } = string.Empty;

    [JsonPropertyName("exitPointAdvertised")]
    public bool ExitPointAdvertised { get; set; }

    [JsonPropertyName("exitPointApproved")]
    public bool ExitPointApproved { get; set; }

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

    [JsonPropertyName("exitPointClientId")]
    public string ExitPointClientId { get; set; } = string.Empty;

    [JsonPropertyName("exitPointName")]
    public string ExitPointName { get; set; } = string.Empty;

    [JsonPropertyName("exitPointIp")]
    public string ExitPointIp { get; set; } = string.Empty;

    /// <summary>
    /// Also defaults to true, like WantRunning.
    /// </summary>
    [JsonPropertyName("autoUpdateEnabled")]
    public bool AutoUpdateEnabled { get; set; } = true;
}

/// <summary>A peer in one of this member's networks.</summary>
internal sealed class ConnectableDeviceSnapshot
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
    /// The only nullable member of the device snapshot; its type comes from the RALRAREX.Networking
    /// namespace.
    /// </summary>
    [JsonPropertyName("connectionStatus")]
    public RALRAREX.Networking.NodeConnectionStatusSnapshot? ConnectionStatus { get; set; }
}

internal sealed class DaemonPingSnapshot
{
    /// <summary>
    /// A double, so round-trip times below a millisecond keep their fraction.
    /// </summary>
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

internal sealed class DaemonAclSnapshot
{
    [JsonPropertyName("networks")]
    public List<DaemonNetworkAclSnapshot> Networks { get; set; } = [];
}

/// <summary>One network's rules as the node map gives them, and its members' identities.</summary>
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
    /// Initialized with new(), so Self is never null on a freshly made snapshot, even when the
    /// network has no identity data.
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

internal sealed class DaemonTelemetrySnapshot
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
    /// An int that stays 0 when the snapshot is built without a bound port.
    /// </summary>
    [JsonPropertyName("localUdpPort")]
    public int LocalUdpPort { get; set; }

    [JsonPropertyName("relayConnected")]
    public bool RelayConnected { get; set; }

    [JsonPropertyName("relayRegion")]
    public string RelayRegion { get; set; } = string.Empty;

    [JsonPropertyName("peerCount")]
    public int PeerCount { get; set; }

    [JsonPropertyName("localFingerprint")]
    public string LocalFingerprint { get; set; } = string.Empty;

    [JsonPropertyName("relayEndpoint")]
    public string RelayEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// Plural list of endpoints, beside the single RelayEndpoint string.
    /// </summary>
    [JsonPropertyName("localEndpoints")]
    public List<string> LocalEndpoints { get; set; } = [];

    [JsonPropertyName("localNatType")]
    public string LocalNatType { get; set; } = string.Empty;

    [JsonPropertyName("peers")]
    public List<DaemonPeerTelemetrySnapshot> Peers { get; set; } = [];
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
    /// Nullable, so a peer with no measurement serializes as null and not as 0 ms.
    /// </summary>
    [JsonPropertyName("latencyMs")]
    public int? LatencyMs { get; set; }
}

internal sealed class DaemonLoginSnapshot
{
    /// <summary>
    /// Nullable, so a login answer without an expiry is told apart from one with the default
    /// DateTimeOffset.
    /// </summary>
    [JsonPropertyName("expiresAtUtc")]
    public DateTimeOffset? ExpiresAtUtc { get; set; }

    [JsonPropertyName("loginUrl")]
    public string LoginUrl { get; set; } = string.Empty;

    [JsonPropertyName("loginCode")]
    public string LoginCode { get; set; } = string.Empty;

    [JsonPropertyName("networkId")]
    public string NetworkId { get; set; } = string.Empty;

    [JsonPropertyName("networkName")]
    public string NetworkName { get; set; } = string.Empty;

    [JsonPropertyName("nameInNetwork")]
    public string NameInNetwork { get; set; } = string.Empty;

    [JsonPropertyName("userEmail")]
    public string UserEmail { get; set; } = string.Empty;

    [JsonPropertyName("userDisplayName")]
    public string UserDisplayName { get; set; } = string.Empty;
}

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

    [JsonPropertyName("isConnected")]
    public bool IsConnected { get; set; }

    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Nullable for the same reason as ExpiresAtUtc: null means no last-seen time was given.
    /// </summary>
    [JsonPropertyName("lastSeenAtUtc")]
    public DateTimeOffset? LastSeenAtUtc { get; set; }

    [JsonPropertyName("hasDeviceMembership")]
    public bool HasDeviceMembership { get; set; }
}

/// <summary>The answer to shadow_list_sessions (allowed, sessions) or shadow_start (the session and its view pipe).</summary>
internal sealed class DaemonShadowSnapshot
{
    /// <summary>
    /// The listing half of the snapshot; DenyReason stays "" when nothing sets it.
    /// </summary>
    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }

    [JsonPropertyName("denyReason")]
    public string DenyReason { get; set; } = string.Empty;

    [JsonPropertyName("controlAllowed")]
    public bool ControlAllowed { get; set; }

    [JsonPropertyName("consentRequired")]
    public bool ConsentRequired { get; set; }

    [JsonPropertyName("sessions")]
    public List<DaemonShadowSessionInfo> Sessions { get; set; } = [];

    /// <summary>
    /// The id that a later shadow stop passes back as the request's shadowSessionId.
    /// </summary>
    [JsonPropertyName("shadowSessionId")]
    public ulong ShadowSessionId { get; set; }

    /// <summary>
    /// For a ShadowViewerSession, this value comes from ShadowProtocol.GetViewPipeName of the
    /// session id.
    /// </summary>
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
    /// <summary>
    /// A uint, the same width as the request's shadowTargetSessionId.
    /// </summary>
    [JsonPropertyName("sessionId")]
    public uint SessionId { get; set; }

    [JsonPropertyName("sessionType")]
    public string SessionType { get; set; } = string.Empty;

    [JsonPropertyName("userName")]
    public string UserName { get; set; } = string.Empty;

    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;
}
