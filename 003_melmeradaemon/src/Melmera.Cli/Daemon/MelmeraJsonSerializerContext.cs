using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelmeraCli.Daemon;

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
[JsonSerializable(typeof(System.Collections.Generic.List<DaemonConnectableDeviceSnapshot>))]
[JsonSerializable(typeof(System.Collections.Generic.List<AclRuleJsonModel>))]
internal partial class MelmeraJsonSerializerContext : JsonSerializerContext;
