namespace Melmera.Shadowing;

/// <summary>
/// Viewer outcome for the clipboard arm requested with a StartShadowRequest.
/// </summary>
public enum ClipboardSyncStatus
{
    /// <summary>
    /// Clipboard sync is off.
    /// </summary>
    Off,

    /// <summary>
    /// No decisive reply has arrived yet.
    /// </summary>
    Pending,

    /// <summary>
    /// Clipboard text may follow.
    /// </summary>
    On,

    /// <summary>
    /// The host does not support clipboard sync; text simply is not sent.
    /// </summary>
    Unsupported,
}
