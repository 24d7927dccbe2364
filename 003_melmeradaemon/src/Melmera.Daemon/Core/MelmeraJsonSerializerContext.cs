using Melmera.Core.Acl;
using Melmera.Infrastructure.Telemetry;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melmera.Daemon.Core;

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
