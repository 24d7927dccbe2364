using Melmera.Shadowing;

namespace Melmera.Daemon.Shadowing;

/// <summary>Where the router hands a shadow message received from the mesh.</summary>
internal enum ShadowRouteTarget
{
    None,
    ToBridge,
    ToViewerSession,
    Bidirectional,
    ListRequest,
    StartRequest,
    ListResponse,
    StartResponse,
}

internal static class ShadowMessageRouting
{
    /// <summary>
    /// Requests and responses go to the router's handlers; viewer→host kinds to the host-side bridge; host→viewer
    /// kinds to the viewer session; kinds either side sends to whichever of the two holds the session.
    /// </summary>
    public static ShadowRouteTarget Classify(ShadowMessageType type) => type switch
    {
        ShadowMessageType.ListSessionsRequest => ShadowRouteTarget.ListRequest,
        ShadowMessageType.StartShadowRequest => ShadowRouteTarget.StartRequest,
        ShadowMessageType.ListSessionsResponse => ShadowRouteTarget.ListResponse,
        ShadowMessageType.StartShadowAccepted or ShadowMessageType.StartShadowDenied => ShadowRouteTarget.StartResponse,
        ShadowMessageType.Heartbeat or ShadowMessageType.StopShadow or ShadowMessageType.ChatMessage or ShadowMessageType.ClipboardData
            or ShadowMessageType.FileOffer or ShadowMessageType.FileData or ShadowMessageType.FileTransferStatus
            or ShadowMessageType.InputAck => ShadowRouteTarget.Bidirectional,
        ShadowMessageType.InputKey or ShadowMessageType.InputMouseButton or ShadowMessageType.InputMouseMove or ShadowMessageType.InputScroll
            or ShadowMessageType.KeyframeRequest or ShadowMessageType.StreamHello or ShadowMessageType.StreamStats
            or ShadowMessageType.IdrRequest or ShadowMessageType.SasRequest or ShadowMessageType.SelectMonitor
            or ShadowMessageType.StreamPreferences or ShadowMessageType.LockKeyState => ShadowRouteTarget.ToBridge,
        ShadowMessageType.ConsentPending or ShadowMessageType.FrameRegion or ShadowMessageType.CursorUpdate or ShadowMessageType.VideoFrame
            or ShadowMessageType.FrameEnd or ShadowMessageType.FrameMove or ShadowMessageType.StreamConfig or ShadowMessageType.VideoPacket
            or ShadowMessageType.HostNotice or ShadowMessageType.SurfaceInfo or ShadowMessageType.AudioFrame => ShadowRouteTarget.ToViewerSession,
        _ => ShadowRouteTarget.None,
    };
}
