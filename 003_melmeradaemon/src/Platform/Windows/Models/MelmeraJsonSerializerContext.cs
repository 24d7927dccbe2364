using System.Collections.Generic;
using AclRuleJsonModel = Melmera.Models.AclRuleJsonModel;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonControlRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonControlResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonPingSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonAclSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonNetworkAclSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonAclDeviceIdentitySnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonAclQueryResult))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonAclQueryOutput))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonStatusSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonConnectableDeviceSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonNodeConnectionStatusSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonNetworkTelemetrySnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DaemonPeerTelemetrySnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<DaemonConnectableDeviceSnapshot>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<AclRuleJsonModel>))]
internal partial class MelmeraJsonSerializerContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
