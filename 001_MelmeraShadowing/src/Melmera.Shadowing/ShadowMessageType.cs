namespace Melmera.Shadowing;

/// <summary>
/// One-byte kind on every framed message.
/// </summary>
public enum ShadowMessageType : byte
{
    /// <summary>Asks for the WTS session inventory.</summary>
    ListSessionsRequest = 1,

    /// <summary>WTS session inventory.</summary>
    ListSessionsResponse = 2,

    /// <summary>Chosen session id and view-only flag.</summary>
    StartShadowRequest = 3,

    /// <summary>Approval; the stream begins after this frame.</summary>
    StartShadowAccepted = 4,

    /// <summary>Denial; Reason on the message tells why.</summary>
    StartShadowDenied = 5,

    /// <summary>Consent is still pending.</summary>
    ConsentPending = 6,

    /// <summary>Teardown notice before the stream closes.</summary>
    StopShadow = 7,

    /// <summary>
    /// Each value is the one-byte wire kind, so existing numbers must stay fixed; a new kind needs
    /// a fresh value, not a reused one.
    /// </summary>
    FrameRegion = 8,

    /// <summary>Cursor position and shape on the captured desktop.</summary>
    CursorUpdate = 9,

    /// <summary>Legacy keyframe request; superseded by <see cref="IdrRequest"/>.</summary>
    KeyframeRequest = 10,

    /// <summary>Viewer → host: inject one key transition.</summary>
    InputKey = 11,

    /// <summary>Viewer → host: inject a mouse button edge.</summary>
    InputMouseButton = 12,

    /// <summary>Viewer → host: inject an absolute pointer position.</summary>
    InputMouseMove = 13,

    /// <summary>Viewer → host: inject vertical and/or horizontal wheel deltas.</summary>
    InputScroll = 14,

    /// <summary>Acknowledgement for input messages.</summary>
    InputAck = 15,

    /// <summary>Idle keepalive; either direction.</summary>
    Heartbeat = 16,

    /// <summary>One encoded video frame.</summary>
    VideoFrame = 17,

    /// <summary>Completes a VideoFrame.</summary>
    FrameEnd = 18,

    /// <summary>
    /// FrameMove and FrameRegion are refused from view-only senders by the default arm of
    /// ShadowViewOnlyPolicy.AllowedInViewOnly.
    /// </summary>
    FrameMove = 19,

    /// <summary>Viewer → host: advertises stream chunk size and capabilities.</summary>
    StreamHello = 20,

    /// <summary>Host → viewer: stream shape and chunk size.</summary>
    StreamConfig = 21,

    /// <summary>Host → viewer: one packet of a video frame.</summary>
    VideoPacket = 22,

    /// <summary>Viewer → host: signals for congestion control.</summary>
    StreamStats = 23,

    /// <summary>Viewer → host: next encoded frame must be intra.</summary>
    IdrRequest = 24,

    /// <summary>Viewer → host: request the secure-attention sequence.</summary>
    SasRequest = 25,

    /// <summary>Host → viewer: non-terminal notice (see <see cref="ShadowHostNoticeCodes"/>).</summary>
    HostNotice = 26,

    /// <summary>Clipboard text; <c>Format</c> is <see cref="ClipboardFormats.Utf8Text"/>.</summary>
    ClipboardData = 27,

    /// <summary>Host → viewer: capture surface geometry.</summary>
    SurfaceInfo = 28,

    /// <summary>Viewer → host: switch the viewed monitor.</summary>
    SelectMonitor = 29,

    /// <summary>Viewer → host: this viewer's stream preferences.</summary>
    StreamPreferences = 30,

    /// <summary>Shadow-session chat.</summary>
    ChatMessage = 31,

    /// <summary>Viewer → host: Caps/Num/Scroll lock state.</summary>
    LockKeyState = 32,

    /// <summary>Announces a file transfer.</summary>
    FileOffer = 33,

    /// <summary>One chunk of file bytes.</summary>
    FileData = 34,

    /// <summary>File transfer state; see <see cref="ShadowFileTransferStates"/>.</summary>
    FileTransferStatus = 35,

    /// <summary>Host → viewer: one encoded audio frame (see <see cref="ShadowAudioCodecs"/>).</summary>
    AudioFrame = 37,

    // Names the daemon's shadowing code uses for the members above.
    ListRequest = ListSessionsRequest,
    /// <summary>
    /// An alias has the same value as its target, so the two cannot both appear as case labels in
    /// one switch, and ToString on such a value may return either name.
    /// </summary>
    ListResponse = ListSessionsResponse,
    StartRequest = StartShadowRequest,
    StartAccepted = StartShadowAccepted,
    /// <summary>
    /// Accepted and StartAccepted are both StartShadowAccepted; a check against either matches the
    /// same byte.
    /// </summary>
    Accepted = StartShadowAccepted,
    StartDenied = StartShadowDenied,
    Stop = StopShadow,
    /// <summary>
    /// SasRequested is SasRequest, so the view-only denial of SasRequest covers it too.
    /// </summary>
    SasRequested = SasRequest,
    /// <summary>
    /// FileTransferOffer is FileOffer, so it is refused in both view-only directions.
    /// </summary>
    FileTransferOffer = FileOffer,

    /// <summary>Periodic stream statistics, of which only the newest matters (the bridge queue coalesces them).</summary>
    Metrics = StreamStats,
}
