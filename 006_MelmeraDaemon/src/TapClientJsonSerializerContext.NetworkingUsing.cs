using System.Collections.Generic;
using System.Text.Json.Serialization;
using RALRAREX.Networking;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(NodeSecretDocument))]
[JsonSerializable(typeof(SessionDocument))]
[JsonSerializable(typeof(EncryptedSecretEnvelope))]
[JsonSerializable(typeof(DaemonControlRequest))]
[JsonSerializable(typeof(DaemonControlResponse))]
[JsonSerializable(typeof(DaemonStatusSnapshot))]
[JsonSerializable(typeof(DaemonPingSnapshot))]
[JsonSerializable(typeof(DaemonAclSnapshot))]
[JsonSerializable(typeof(DaemonNetworkAclSnapshot))]
[JsonSerializable(typeof(DaemonAclDeviceIdentitySnapshot))]
[JsonSerializable(typeof(ConnectableDeviceSnapshot))]
[JsonSerializable(typeof(NodeConnectionStatusSnapshot))]
[JsonSerializable(typeof(DaemonTelemetrySnapshot))]
[JsonSerializable(typeof(DaemonPeerTelemetrySnapshot))]
[JsonSerializable(typeof(List<AclRuleJsonModel>))]
[JsonSerializable(typeof(DaemonRuntimePersistedState))]
internal partial class TapClientJsonSerializerContext : JsonSerializerContext;
