/*
 * Defines the JSON messages exchanged over the daemon control channel. A DaemonControlRequest
 * carries only a command name, and a DaemonControlResponse returns a success flag, an error code,
 * the echoed command and an optional ping, ACL or status payload. The remaining classes are
 * read-only snapshots of daemon state: ACL identities and rules, a single ACL decision with its
 * nftables trace, connection health and per-peer telemetry. All of them are registered in a
 * source-generated serializer context set to match property names case-insensitively, so these
 * types can be serialized without reflection.
 */
using System.Text.Json.Serialization;

namespace Melmera.Network.Daemon.Protocol;

/// <summary>
/// Wire strings for the control channel. Ping, GetAcl and GetStatus are request names, while Ok is
/// also used as the default Status of a ping snapshot, so changing a value here changes what both
/// sides send and compare.
/// </summary>
public static class DaemonCommands
{
    public const string Ping = "ping";
    public const string GetAcl = "get_acl";
    public const string GetStatus = "get_status";
    public const string Ok = "ok";
    public const string Error = "error";
}

/// <summary>
/// Command starts as an empty string, so a JSON body that omits the command property deserializes
/// with an empty string rather than null.
/// </summary>
public class DaemonControlRequest
{
    public string Command { get; set; } = string.Empty;
}

/// <summary>
/// Response envelope shared by every command. The two factories below each fill Success and
/// OriginalCommand, and at most one payload property, leaving the others null.
/// </summary>
public class DaemonControlResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? ErrorCode { get; set; }
    public string? OriginalCommand { get; set; }
    public DaemonPingSnapshot? Ping { get; set; }
    public DaemonAclSnapshot? Acl { get; set; }
    public DaemonStatusSnapshot? Status { get; set; }

    /// <summary>
    /// Builds an unsuccessful reply with no payload. For example, Failure("get_acl",
    /// "acl_unavailable") yields Success false, ErrorCode "acl_unavailable", Message null and
    /// OriginalCommand "get_acl", so the caller can tell which request failed.
    /// </summary>
    public static DaemonControlResponse Failure(string? originalCommand, string errorCode, string? message = null)
    {
        return new DaemonControlResponse
        {
            Success = false,
            Message = message,
            ErrorCode = errorCode,
            OriginalCommand = originalCommand
        };
    }

    /// <summary>
    /// Reports success even when acl is null, and ErrorCode stays null. A reader must therefore
    /// check Acl itself, not only Success, before using the snapshot.
    /// </summary>
    public static DaemonControlResponse AclSnapshot(string? originalCommand, DaemonAclSnapshot? acl, string? message = null)
    {
        return new DaemonControlResponse
        {
            Success = true,
            Message = message,
            OriginalCommand = originalCommand,
            Acl = acl
        };
    }
}

/// <summary>
/// Reply payload for a ping. Status and Process have fixed defaults. ProcessId stays 0 unless the
/// sender sets it.
/// </summary>
public class DaemonPingSnapshot
{
    public string Status { get; set; } = DaemonCommands.Ok;
    public string Process { get; set; } = "melmerad";
    public int ProcessId { get; set; }
    /// <summary>
    /// UtcNow is read once, when the object is constructed. On deserialization the initializer runs
    /// first and is then overwritten if the JSON carries a timestamp, so a missing field yields the
    /// receiver's clock rather than the sender's.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Network is null when no network-level ACL data is attached, while Devices defaults to an empty
/// list, so callers can enumerate it without a null check.
/// </summary>
public class DaemonAclSnapshot
{
    public DaemonNetworkAclSnapshot? Network { get; set; }
    public List<DaemonAclDeviceIdentitySnapshot> Devices { get; set; } = [];
}

/// <summary>
/// Network-wide ACL state: the two hash strings and the unprocessed rule list as received in
/// AclRuleJsonModel form.
/// </summary>
public class DaemonNetworkAclSnapshot
{
    public string NetworkId { get; set; } = string.Empty;
    public string? ResourcesHash { get; set; }
    public string? DevicesHash { get; set; }
    public List<AclRuleJsonModel> RawRules { get; set; } = [];
}

/// <summary>
/// Identity of one device as seen by the ACL layer. Groups defaults to empty, and the two hash
/// fields are nullable, mirroring the network snapshot.
/// </summary>
public class DaemonAclDeviceIdentitySnapshot
{
    public string DeviceId { get; set; } = string.Empty;
    public string OverlayIp { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public List<string> Groups { get; set; } = [];
    public string? ResourcesHash { get; set; }
    public string? DevicesHash { get; set; }
}

/// <summary>
/// Outcome of one ACL check. Allowed defaults to false, so a result that is never filled in reads
/// as a denial. The Matched* fields and Priority stay null when no rule matched.
/// </summary>
public class DaemonAclQueryResult
{
    public bool Allowed { get; set; }
    public string? MatchedGroupId { get; set; }
    public string? MatchedGroupName { get; set; }
    public string? MatchedResourceId { get; set; }
    public string? MatchedAclId { get; set; }
    public string? MatchedRuleLabel { get; set; }
    public string? MatchedPortSummary { get; set; }
    public int? Priority { get; set; }
    public string MatchReason { get; set; } = string.Empty;
    public string EvaluationReason { get; set; } = string.Empty;
    public string? FallbackBehavior { get; set; }
    public bool UsedLegacyFallback { get; set; }
    public bool GroupedPortsPresent { get; set; }
    public bool LegacyFieldsPresent { get; set; }
    /// <summary>
    /// Defaults to "ready" unless the producer sets another session state.
    /// </summary>
    public string AclSessionState { get; set; } = "ready";
    public string? PendingState { get; set; }
}

/// <summary>
/// Both parts are created by default, so serializing a bare instance gives empty objects rather
/// than nulls.
/// </summary>
public class DaemonAclQueryOutput
{
    public DaemonAclQueryResult Result { get; set; } = new();
    public DaemonAclNftTrace NftTrace { get; set; } = new();
}

/// <summary>
/// Diagnostic trace comparing the nftables objects the ACL requires (Required*) with those found on
/// the host (Actual*), plus the latest probe, full-apply and repair-apply outcomes. The nullable
/// timestamps and counts stay null until recorded. The exit codes are plain ints, so they read 0
/// both before any run and after a run that exited 0; use the matching timestamp or Attempted flag
/// to tell these cases apart.
/// </summary>
public class DaemonAclNftTrace
{
    /// <summary>
    /// Defaults to "memory_first" until the producer records another source.
    /// </summary>
    public string AuthoritativeSource { get; set; } = "memory_first";
    public List<string> OrderedSources { get; set; } = [];
    public string? RefreshReason { get; set; }
    public bool RefreshAttempted { get; set; }
    public int? MaxProbeRetries { get; set; }
    public int? ProbeIntervalMs { get; set; }
    public int? MaxRefreshAttempts { get; set; }
    public int? RefreshCooldownMs { get; set; }
    public string? PolicyEpoch { get; set; }
    public bool RequiredAclSet { get; set; }
    public string? RequiredTableFamily { get; set; }
    public string? RequiredTableName { get; set; }
    public bool RequiredProbeFound { get; set; }
    public string? RequiredChainName { get; set; }
    public string? ActualAclSetName { get; set; }
    public string? ActualTableFamily { get; set; }
    public string? ActualTableName { get; set; }
    public bool ActualProbeFound { get; set; }
    public string? ActualChainName { get; set; }
    public string? ActualChainHook { get; set; }
    public string? ActualChainPriority { get; set; }
    public string? ActualChainType { get; set; }
    public bool ActualChainFound { get; set; }
    public bool AclSetCohesive { get; set; }
    public bool AclSetProbeAligned { get; set; }
    /// <summary>
    /// Holds readable descriptions of mismatches. It starts empty, so an empty list alone does not
    /// show that a cohesion check ran.
    /// </summary>
    public List<string> CohesionIssues { get; set; } = [];
    public string? ActualRefreshSource { get; set; }
    public bool SetPresent { get; set; }
    /// <summary>
    /// Unlike SetPresent, ChainPresent and ChainHasDefaultDrop are nullable, which lets a trace
    /// distinguish "not checked" (null) from "checked and absent" (false).
    /// </summary>
    public bool? ChainPresent { get; set; }
    public bool? ChainHasDefaultDrop { get; set; }
    public long? RuleCount { get; set; }
    public DateTime? LastProbeUtc { get; set; }
    public DateTime? LastProbeSuccessUtc { get; set; }
    public DateTime? LastProbeFailureUtc { get; set; }
    public string? LastProbeFailureReason { get; set; }
    public string? LastProbeResultType { get; set; }
    public string? LastProbeOutputSummary { get; set; }
    public int LastProbeExitCode { get; set; }
    public bool LastProbeTimedOut { get; set; }
    public string? LastProbeInputSummary { get; set; }
    public bool FullApplyAttempted { get; set; }
    public DateTime? LastFullApplyUtc { get; set; }
    public string? LastFullApplyResult { get; set; }
    public string? LastFullApplySource { get; set; }
    public int LastFullApplyExitCode { get; set; }
    public bool LastFullApplyTimedOut { get; set; }
    public string? LastFullApplyFailureReason { get; set; }
    public string? LastFullApplyOutputSummary { get; set; }
    public bool RepairApplyAttempted { get; set; }
    public DateTime? LastRepairApplyUtc { get; set; }
    public string? LastRepairApplyResult { get; set; }
    public string? LastRepairApplySource { get; set; }
    public int LastRepairApplyExitCode { get; set; }
    public bool LastRepairApplyTimedOut { get; set; }
    public string? LastRepairApplyFailureReason { get; set; }
    public string? LastRepairApplyOutputSummary { get; set; }
}

/// <summary>
/// Status payload whose properties carry explicit camelCase JSON names. Renaming a C# property
/// therefore leaves the wire format unchanged, but editing an attribute string changes it for every
/// reader.
/// </summary>
public class DaemonStatusSnapshot
{
    [JsonPropertyName("connectableDevices")]
    public List<DaemonConnectableDeviceSnapshot> ConnectableDevices { get; set; } = [];
    [JsonPropertyName("aclPolicyLoaded")]
    public bool AclPolicyLoaded { get; set; }
    [JsonPropertyName("isRegistered")]
    public bool IsRegistered { get; set; }
    [JsonPropertyName("networkId")]
    public string NetworkId { get; set; } = string.Empty;
    [JsonPropertyName("assignedIp")]
    public string AssignedIp { get; set; } = string.Empty;
    [JsonPropertyName("isDataPlaneActive")]
    public bool IsDataPlaneActive { get; set; }
    [JsonPropertyName("userEmail")]
    public string UserEmail { get; set; } = string.Empty;
    [JsonPropertyName("exitPointAdvertised")]
    public bool ExitPointAdvertised { get; set; }
    [JsonPropertyName("exitPointApproved")]
    public bool ExitPointApproved { get; set; }
    [JsonPropertyName("exitPointForwardingActive")]
    public bool ExitPointForwardingActive { get; set; }
    [JsonPropertyName("exitPointClientId")]
    public string ExitPointClientId { get; set; } = string.Empty;
    [JsonPropertyName("exitPointName")]
    public string ExitPointName { get; set; } = string.Empty;
    [JsonPropertyName("exitPointIp")]
    public string ExitPointIp { get; set; } = string.Empty;
    [JsonPropertyName("exitPointMandatory")]
    public bool ExitPointMandatory { get; set; }
    [JsonPropertyName("exitPointFailOpen")]
    public bool ExitPointFailOpen { get; set; }
    [JsonPropertyName("exitPointAllowLan")]
    public bool ExitPointAllowLan { get; set; }
    [JsonPropertyName("exitPointRoutesActive")]
    public bool ExitPointRoutesActive { get; set; }
    [JsonPropertyName("wantRunning")]
    public bool WantRunning { get; set; }
    [JsonPropertyName("autoUpdateEnabled")]
    public bool AutoUpdateEnabled { get; set; }

    /// <summary>
    /// Produces the snapshot sent when the daemon is not running. Every string is empty, every list
    /// empty and every flag false, except AutoUpdateEnabled, which is true.
    /// </summary>
    public static DaemonStatusSnapshot CreateStopped(string errorMessage)
    {
        return new DaemonStatusSnapshot
        {
            ConnectableDevices = [],
            AclPolicyLoaded = false,
            IsRegistered = false,
            NetworkId = string.Empty,
            AssignedIp = string.Empty,
            IsDataPlaneActive = false,
            UserEmail = string.Empty,
            ExitPointAdvertised = false,
            ExitPointApproved = false,
            ExitPointForwardingActive = false,
            ExitPointClientId = string.Empty,
            ExitPointName = string.Empty,
            ExitPointIp = string.Empty,
            ExitPointMandatory = false,
            ExitPointFailOpen = false,
            ExitPointAllowLan = false,
            ExitPointRoutesActive = false,
            WantRunning = false,
            AutoUpdateEnabled = true
        };
    }
}

/// <summary>
/// One reachable peer entry in a status reply. Only Name and OverlayIp are always non-null; the
/// rule details stay null when not supplied.
/// </summary>
public class DaemonConnectableDeviceSnapshot
{
    public string Name { get; set; } = string.Empty;
    public string OverlayIp { get; set; } = string.Empty;
    public string? ResourceName { get; set; }
    public string? OwnerEmail { get; set; }
    public string? RuleLabel { get; set; }
    public string? PortSummary { get; set; }
    public int? Priority { get; set; }
}

/// <summary>
/// Health of the node connection. ConsecutiveHeartbeatFailures is a plain counter, and the RTT and
/// jitter values are nullable so "no measurement yet" differs from 0 ms.
/// </summary>
public class DaemonNodeConnectionStatusSnapshot
{
    public bool IsConnected { get; set; }
    public bool HasRegisteredDevice { get; set; }
    public string ConnectionQuality { get; set; } = string.Empty;
    public int QualityScore { get; set; }
    public string TransportReason { get; set; } = string.Empty;
    public string? LastRelaySelectionReason { get; set; }
    public string? LastLatencyReason { get; set; }
    public string? LastErrorCode { get; set; }
    public string? LastErrorMessage { get; set; }
    public DateTime? LastHeartbeatSentAt { get; set; }
    public DateTime? LastHeartbeatAcknowledgedAt { get; set; }
    public DateTime? LastHeartbeatFailedAt { get; set; }
    public int ConsecutiveHeartbeatFailures { get; set; }
    public int? LastRttMs { get; set; }
    public int? LastJitterMs { get; set; }
}

/// <summary>
/// Relay channel state together with the latest selection, latency and error details. Peers
/// defaults to an empty list.
/// </summary>
public class DaemonNetworkTelemetrySnapshot
{
    public string? RelayProviderId { get; set; }
    public string ChannelState { get; set; } = string.Empty;
    public DateTime? LastRelaySelectionAt { get; set; }
    public string? LastRelaySelectionReason { get; set; }
    public bool DegradedByLatency { get; set; }
    public string? LatencyReason { get; set; }
    public string? LastErrorCode { get; set; }
    public string? LastErrorMessage { get; set; }
    public DateTime? LastRelayEventAt { get; set; }
    public List<DaemonPeerTelemetrySnapshot> Peers { get; set; } = [];
}

/// <summary>
/// Per-peer path information keyed by overlay IP. LatencyMs, JitterMs and LastError stay null until
/// a value is recorded.
/// </summary>
public class DaemonPeerTelemetrySnapshot
{
    public string OverlayIp { get; set; } = string.Empty;
    public string PeerName { get; set; } = string.Empty;
    public string PathState { get; set; } = string.Empty;
    public string? ActiveConnectionId { get; set; }
    public int? LatencyMs { get; set; }
    public int? JitterMs { get; set; }
    public string? LastError { get; set; }
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(DaemonControlRequest))]
[JsonSerializable(typeof(DaemonControlResponse))]
[JsonSerializable(typeof(DaemonPingSnapshot))]
[JsonSerializable(typeof(DaemonAclSnapshot))]
[JsonSerializable(typeof(DaemonNetworkAclSnapshot))]
[JsonSerializable(typeof(DaemonAclDeviceIdentitySnapshot))]
[JsonSerializable(typeof(DaemonAclQueryResult))]
[JsonSerializable(typeof(DaemonAclQueryOutput))]
[JsonSerializable(typeof(DaemonStatusSnapshot))]
[JsonSerializable(typeof(DaemonConnectableDeviceSnapshot))]
[JsonSerializable(typeof(DaemonNodeConnectionStatusSnapshot))]
[JsonSerializable(typeof(DaemonNetworkTelemetrySnapshot))]
[JsonSerializable(typeof(DaemonPeerTelemetrySnapshot))]
[JsonSerializable(typeof(List<DaemonConnectableDeviceSnapshot>))]
[JsonSerializable(typeof(List<AclRuleJsonModel>))]
internal partial class MelmeraJsonSerializerContext : JsonSerializerContext
{
}
