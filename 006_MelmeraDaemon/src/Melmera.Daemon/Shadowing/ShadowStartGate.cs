/*
 * Checks run in a fixed order, and the first failure returns a denial with a short reason code.
 * Success needs resolver support, the policy flag, a viewer, inbound ACL approval and a live
 * session that the ACL's allowed sessions cover.
 */
using System.Collections.Generic;

namespace Melmera.Daemon.Shadowing;

/// <summary>
/// Carries the live session's user and group names for matching against the ACL.
/// </summary>
internal sealed record ShadowSessionUser(
    string UserName,
    IReadOnlySet<string> GroupNames);

/// <summary>
/// Decides whether the viewer may open a shadowing session.
/// </summary>
internal static class ShadowStartGate
{
    public static ShadowStartDecision Evaluate(
        bool resolverSupported,
        bool allowShadowing,
        ShadowingViewerIdentity? viewer,
        string? inboundAclJson,
        ShadowSessionUser? sessionUser,
        bool wantControl)
    {
        if (!resolverSupported)
            return ShadowStartDecision.Deny("unsupported");
        if (!allowShadowing)
            return ShadowStartDecision.Deny("policy");
        if (viewer == null)
            return ShadowStartDecision.Deny("acl");

        // This one result also supplies the allowed sessions, the control permission and the
        // consent flag used below.
        var acl = ShadowingAclEvaluator.EvaluateInbound(inboundAclJson, viewer);
        if (!acl.Allowed)
            return ShadowStartDecision.Deny("acl");

        // A live session is required, and its user or groups must match the sessions the ACL allows.
        if (sessionUser == null)
            return ShadowStartDecision.Deny("no_session");
        if (!ShadowingAclEvaluator.MatchesSession(acl.AllowedSessions, sessionUser.UserName, sessionUser.GroupNames))
            return ShadowStartDecision.Deny("session_not_allowed");

        // If control is requested but the ACL forbids it, the session is still allowed, but
        // view-only.
        return new ShadowStartDecision(
            Allowed: true,
            DenyReason: string.Empty,
            ControlGranted: wantControl && acl.ControlAllowed,
            ConsentRequired: acl.ConsentRequired);
    }
}
