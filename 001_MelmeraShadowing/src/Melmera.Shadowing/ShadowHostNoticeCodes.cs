namespace Melmera.Shadowing;

/// <summary>
/// Stable notice codes for <see cref="ShadowMessageType.HostNotice"/> payloads.
/// </summary>
public static class ShadowHostNoticeCodes
{
    /// <summary>
    /// Ctrl+Alt+Del SAS delivered on the target desktop.
    /// </summary>
    public const string SasSent = "sas_sent";

    /// <summary>
    /// SAS was requested but could not be delivered.
    /// </summary>
    public const string SasBlocked = "sas_blocked";

    /// <summary>
    /// Input arrived while capture was on the secure desktop.
    /// </summary>
    public const string SecureDesktopInputUnavailable = "secure_desktop_input_unavailable";

    /// <summary>
    /// Input is available again after the secure desktop returned to the interactive desktop.
    /// </summary>
    public const string InputRestored = "input_restored";

    /// <summary>
    /// Viewer clipboard text exceeded the shadow clipboard text limit.
    /// </summary>
    public const string ClipboardTooLarge = "clipboard_too_large";

    /// <summary>
    /// Remote clipboard write failed (locked desktop, contention).
    /// </summary>
    public const string ClipboardUnavailable = "clipboard_unavailable";

    /// <summary>
    /// SelectMonitor named a display this host does not have.
    /// </summary>
    public const string MonitorUnavailable = "monitor_unavailable";
}
