using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melmera.Daemon;

/// <summary>
/// AOT-safe JSON serializer context for the daemon control, ACL, status and
/// telemetry types.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(DaemonAclSnapshot))]
[JsonSerializable(typeof(DaemonNetworkAclSnapshot))]
[JsonSerializable(typeof(DaemonAclDeviceIdentitySnapshot))]
[JsonSerializable(typeof(DaemonAclQueryResult))]
[JsonSerializable(typeof(DaemonAclQueryOutput))]
[JsonSerializable(typeof(DaemonPingSnapshot))]
[JsonSerializable(typeof(DaemonNetworkTelemetrySnapshot))]
[JsonSerializable(typeof(DaemonPeerTelemetrySnapshot))]
[JsonSerializable(typeof(DaemonStatusSnapshot))]
[JsonSerializable(typeof(DaemonConnectableDeviceSnapshot))]
[JsonSerializable(typeof(DaemonNodeConnectionStatusSnapshot))]
[JsonSerializable(typeof(List<DaemonConnectableDeviceSnapshot>))]
[JsonSerializable(typeof(List<AclRuleJsonModel>))]
[JsonSerializable(typeof(DaemonControlRequest))]
[JsonSerializable(typeof(DaemonControlResponse))]
internal partial class MelmeraJsonSerializerContext : JsonSerializerContext
{
}
