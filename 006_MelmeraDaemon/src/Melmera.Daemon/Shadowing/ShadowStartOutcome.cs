/*
 * Holds the accept-or-deny result of a shadow start offer, with a factory that builds the denied
 * form.
 */
namespace Melmera.Daemon.Shadowing;

/// <summary>
/// Result of handling a shadow start offer.
/// </summary>
internal sealed record ShadowStartOutcome(
    bool Accepted,
    string DenyReason,
    ulong ShadowSessionId,
    int Width,
    int Height,
    bool ControlGranted,
    string ViewPipeName)
{
    /// <summary>
    /// Only the reason is kept: the id, width and height are zero, control is off and the pipe name
    /// is empty.
    /// </summary>
    public static ShadowStartOutcome Denied(string reason) =>
        new(Accepted: false, DenyReason: reason, ShadowSessionId: 0, Width: 0, Height: 0,
            ControlGranted: false, ViewPipeName: string.Empty);
}
