namespace Melmera.Daemon.Shadowing;

/// <summary>
/// Daemon-side policy decision for a shadow start offer: whether a viewer may
/// open a shadow session at all, and with which control and consent settings.
/// </summary>
internal sealed record ShadowStartDecision(
    bool Allowed,
    string DenyReason,
    bool ControlGranted,
    bool ConsentRequired)
{
    /// <summary>
    /// A denial never grants control and never asks for consent.
    /// </summary>
    public static ShadowStartDecision Deny(string reason) =>
        new(Allowed: false, DenyReason: reason, ControlGranted: false, ConsentRequired: false);
}
