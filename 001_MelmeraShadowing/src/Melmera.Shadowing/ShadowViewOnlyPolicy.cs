namespace Melmera.Shadowing;

/// <summary>
/// Message-type allowlist for view-only delivery. A view-only participant may not inject
/// input (InputKey / InputMouseButton / InputMouseMove / InputScroll), trigger the secure-
/// attention sequence (SasRequest), move the clipboard (ClipboardData), drive the
/// Lock-key LEDs (LockKeyState), or transfer files (FileOffer / FileData / FileTransferStatus).
/// <para>Allowed: KeyframeRequest / IdrRequest / StreamStats = stream refresh,
/// StreamHello / StreamPreferences / SelectMonitor / ChatMessage = per-viewer state,
/// Heartbeat / StopShadow / InputAck = session control. Every other type is denied.</para>
/// </summary>
public static class ShadowViewOnlyPolicy
{
    /// <summary>
    /// True for a client→host message type a view-only participant may send. False for
    /// anything else, including keystrokes, clicks, the SAS gesture, clipboard bytes,
    /// Lock-key state and file transfers.
    /// </summary>
    public static bool AllowedInViewOnly(ShadowMessageType type)
    {
        // The explicit false arm only documents intent, since the default arm already denies. Any
        // new or unlisted type is refused unless it is added to the true arm. Alias names such as
        // Metrics match through their shared values.
        return type switch
        {
            ShadowMessageType.KeyframeRequest
                or ShadowMessageType.StreamHello
                or ShadowMessageType.StreamStats
                or ShadowMessageType.IdrRequest
                or ShadowMessageType.Heartbeat
                or ShadowMessageType.StopShadow
                or ShadowMessageType.InputAck
                or ShadowMessageType.SelectMonitor
                or ShadowMessageType.StreamPreferences
                or ShadowMessageType.ChatMessage => true,
            ShadowMessageType.InputKey
                or ShadowMessageType.InputMouseButton
                or ShadowMessageType.InputMouseMove
                or ShadowMessageType.InputScroll
                or ShadowMessageType.SasRequest
                or ShadowMessageType.ClipboardData
                or ShadowMessageType.LockKeyState
                or ShadowMessageType.FileOffer
                or ShadowMessageType.FileData
                or ShadowMessageType.FileTransferStatus => false,
            _ => false,
        };
    }

    /// <summary>
    /// True for a host→client message type that may be delivered to a view-only viewer.
    /// File transfer messages and <see cref="ShadowMessageType.AudioFrame"/> are denied.
    /// </summary>
    public static bool HostMessageAllowedInViewOnly(ShadowMessageType type)
    {
        // The opposite stance applies here: host messages are allowed by default, so a new
        // host→viewer type reaches view-only viewers unless it is listed here.
        return type switch
        {
            ShadowMessageType.FileOffer or ShadowMessageType.FileData or ShadowMessageType.FileTransferStatus or ShadowMessageType.AudioFrame => false,
            _ => true,
        };
    }
}
