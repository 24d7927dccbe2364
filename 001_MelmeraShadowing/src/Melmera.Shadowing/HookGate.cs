namespace Melmera.Shadowing;

/// <summary>
/// Pure decision shared by the low-level hooks: input is captured only while the toggle is on,
/// the viewer is in the foreground, the pipe is connected and no menu is open. A separate pure
/// function so the rule is tested without installing real hooks.
/// </summary>
public static class HookGate
{
    /// <summary>
    /// Capture needs all three conditions true and no menu open; any one of them failing stops
    /// capture.
    /// </summary>
    public static bool ShouldCapture(bool toggleOn, bool viewerIsForeground, bool pipeConnected, bool menuOpen) =>
        toggleOn && viewerIsForeground && pipeConnected && !menuOpen;
}
