/*
 * JSON bodies of the shadowing protocol between viewer and host. Each is a plain class with
 * settable properties, and JsonPropertyName fixes its wire names, so renaming a C# property does
 * not change the format. The session-list and start exchanges all carry a requestId field, in the
 * requests and in the Accepted, Denied and ConsentPending answers. Fields marked WhenWritingNull
 * are left out of the JSON while null, and a missing field reads back as null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melmera.Shadowing;

/// <summary>Viewer → host: list the desktop sessions of the target.</summary>
public sealed class ShadowListSessionsRequest
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = string.Empty;
}

/// <summary>Host → viewer: whether the viewer may shadow, and the sessions it may pick.</summary>
public sealed class ShadowListSessionsResponse
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = string.Empty;

    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }

    [JsonPropertyName("denyReason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DenyReason { get; set; }

    [JsonPropertyName("controlAllowed")]
    public bool ControlAllowed { get; set; }

    [JsonPropertyName("consentRequired")]
    public bool ConsentRequired { get; set; }

    /// <summary>
    /// Starts as an empty list, so a response built in code, or parsed from JSON without this
    /// field, has no sessions rather than null; an explicit JSON null would still set it to null.
    /// </summary>
    [JsonPropertyName("sessions")]
    public List<ShadowSessionInfo> Sessions { get; set; } = new();
}

public sealed class ShadowSessionInfo
{
    /// <summary>
    /// This has the same uint type as ShadowStartRequest.TargetSessionId, the field that names the
    /// session to shadow.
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

/// <summary>Viewer → host: start shadowing one session.</summary>
public sealed class ShadowStartRequest
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = string.Empty;

    [JsonPropertyName("targetSessionId")]
    public uint TargetSessionId { get; set; }

    [JsonPropertyName("wantControl")]
    public bool WantControl { get; set; }

    [JsonPropertyName("captureAlgorithm")]
    public string CaptureAlgorithm { get; set; } = string.Empty;
}

public sealed class ShadowStartAccepted
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = string.Empty;

    /// <summary>
    /// A ulong id; ShadowStop carries a field of the same name and type.
    /// </summary>
    [JsonPropertyName("shadowSessionId")]
    public ulong ShadowSessionId { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    /// <summary>
    /// This flag is separate from the request's WantControl, so an accepted start can still come
    /// back with control not granted.
    /// </summary>
    [JsonPropertyName("controlGranted")]
    public bool ControlGranted { get; set; }
}

public sealed class ShadowStartDenied
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = string.Empty;

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;
}

/// <summary>Host → viewer: the user of the target session is being asked for consent.</summary>
public sealed class ShadowConsentPending
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = string.Empty;
}

public sealed class ShadowStop
{
    [JsonPropertyName("shadowSessionId")]
    public ulong ShadowSessionId { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;
}

/// <summary>Sent every <see cref="ShadowProtocol.HeartbeatInterval"/>; the optional flags report a state change.</summary>
public sealed class ShadowHeartbeat
{
    /// <summary>
    /// Each flag has three states: null leaves it out of the JSON, and true or false reports the
    /// new setting.
    /// </summary>
    [JsonPropertyName("clipboardSync")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ClipboardSync { get; set; }

    [JsonPropertyName("audio")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Audio { get; set; }
}

/// <summary>Host → viewer: one of <see cref="ShadowHostNoticeCodes"/>.</summary>
public sealed class ShadowHostNotice
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;
}

public sealed class ShadowMonitorInfo
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("primary")]
    public bool Primary { get; set; }
}

public sealed class ShadowSelectMonitor
{
    /// <summary>
    /// An int index of the same type as ShadowMonitorInfo.Index; Name is optional and dropped from
    /// the JSON when null.
    /// </summary>
    [JsonPropertyName("monitor")]
    public int Monitor { get; set; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; set; }
}

public sealed class ShadowChatMessage
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("sentAtMs")]
    public long SentAtMs { get; set; }
}

public sealed class ShadowFileOffer
{
    [JsonPropertyName("transferId")]
    public uint TransferId { get; set; }

    /// <summary>
    /// This is the raw name from the sender and can contain folders or reserved characters.
    /// FileNameSanitizer.Sanitize reduces such text to a leaf: "docs\a?.txt" becomes "a.txt", and
    /// an empty name or ".." becomes "file".
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A size of 0 is a real empty file, because FileTransferLimits.ChunkCountFor gives one chunk
    /// for any size ≤ 0 and rounds up otherwise. A size of MaxPayloadBytes + 1 therefore needs two
    /// chunks, and the last one holds 1 byte.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }
}

public sealed class ShadowFileTransferStatus
{
    [JsonPropertyName("transferId")]
    public uint TransferId { get; set; }

    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("bytesReceived")]
    public long BytesReceived { get; set; }

    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }

    /// <summary>
    /// Chunk indexes follow FileTransferLimits, where every chunk except the last holds
    /// FileChunk.MaxPayloadBytes.
    /// </summary>
    [JsonPropertyName("nextChunk")]
    public uint NextChunk { get; set; }
}
