/*
 * Turns a shadow session's id, control and consent flags, capture algorithm and viewer label into
 * one argument string for the shadowing host worker.
 */
using Melmera.Shadowing;

namespace Melmera.Daemon.Shadowing;

/// <summary>Builds the shadowing host worker command line.</summary>
internal static class ShadowHostCommandLine
{
    public static string Build(
        ulong shadowSessionId,
        bool controlGranted,
        bool consentRequired,
        string captureAlgorithm,
        string viewerLabel)
    {
        var capture = ShadowCaptureAlgorithms.Normalize(captureAlgorithm);
        // The sanitized label, not the raw one, is placed inside the quoted --viewer argument.
        var label = ShadowViewerLabel.Sanitize(viewerLabel);
        // Flags become 1 or 0, so id 7 with control granted and no consent gives "--shadow-id 7
        // --control 1 --consent 0".
        return $"--shadowing-host --shadow-id {shadowSessionId} " +
               $"--control {(controlGranted ? 1 : 0)} --consent {(consentRequired ? 1 : 0)} " +
               $"--capture {capture} " +
               $"--viewer \"{label}\"";
    }
}
