using System.Text.Json.Serialization;

namespace Melmera.Shadowing;

/// <summary>
/// JSON source-generated context for browser/native Shadow control messages.
/// Use this instead of reflection-based serialization in trimmed apps.
/// </summary>
[JsonSerializable(typeof(ShadowListSessionsRequest))]
[JsonSerializable(typeof(ShadowListSessionsResponse))]
[JsonSerializable(typeof(ShadowSessionInfo))]
[JsonSerializable(typeof(ShadowStartRequest))]
[JsonSerializable(typeof(ShadowStartAccepted))]
[JsonSerializable(typeof(ShadowStartDenied))]
[JsonSerializable(typeof(ShadowConsentPending))]
[JsonSerializable(typeof(ShadowStop))]
[JsonSerializable(typeof(ShadowKeyframeRequest))]
[JsonSerializable(typeof(ShadowHeartbeat))]
[JsonSerializable(typeof(ShadowStreamHello))]
[JsonSerializable(typeof(ShadowStreamConfig))]
[JsonSerializable(typeof(ShadowStreamStats))]
[JsonSerializable(typeof(ShadowIdrRequest))]
[JsonSerializable(typeof(ShadowSasRequest))]
[JsonSerializable(typeof(ShadowHostNotice))]
[JsonSerializable(typeof(ShadowSurfaceInfo))]
[JsonSerializable(typeof(ShadowMonitorInfo))]
[JsonSerializable(typeof(ShadowSelectMonitor))]
[JsonSerializable(typeof(ShadowStreamPreferences))]
[JsonSerializable(typeof(ShadowChatMessage))]
[JsonSerializable(typeof(ShadowLockKeyState))]
[JsonSerializable(typeof(ShadowFileOffer))]
[JsonSerializable(typeof(ShadowFileTransferStatus))]
public sealed partial class ShadowJsonContext : JsonSerializerContext;
