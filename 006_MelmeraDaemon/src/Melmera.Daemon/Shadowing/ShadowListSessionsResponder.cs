using Melmera.Shadowing;

namespace Melmera.Daemon.Shadowing;

/// <summary>
/// Policy checks and payload assembly for a session listing request: resolver support,
/// the local policy toggle, then the inbound shadowing ACL verdict.
/// Session enumeration stays lazy so a denied request never enumerates sessions.
/// </summary>
internal static class ShadowListSessionsResponder
{
    public static ShadowListSessionsResponse Build(
        string requestId,
        bool resolverSupported,
        bool allowShadowing,
        ShadowingViewerIdentity? viewer,
        string? inboundAclJson,
        Func<IReadOnlyList<ResolvedShadowSession>> enumerateSessions)
    {
        // RequestId is set before any check, so denied responses still carry it back to the
        // caller.
        var response = new ShadowListSessionsResponse { RequestId = requestId };

        // Checks run in a fixed order and the first failure names the reason. An unsupported
        // resolver reports "unsupported" even when policy would also deny.
        if (!resolverSupported)
            return Deny(response, "unsupported");
        if (!allowShadowing)
            return Deny(response, "policy");
        // Without a viewer identity there is nothing to evaluate, so the request is reported as an
        // ACL denial.
        if (viewer is null)
            return Deny(response, "acl");

        var decision = ShadowingAclEvaluator.EvaluateInbound(inboundAclJson, viewer);
        if (!decision.Allowed)
            return Deny(response, "acl");

        response.Allowed = true;
        response.ControlAllowed = decision.ControlAllowed;
        response.ConsentRequired = decision.ConsentRequired;
        foreach (var session in enumerateSessions())
        {
            response.Sessions.Add(new ShadowSessionInfo
            {
                SessionId = session.SessionId,
                SessionType = session.SessionType,
                UserName = session.UserName,
                State = session.State
            });
        }
        return response;
    }

    /// <summary>
    /// Mutates and returns the same instance, so Sessions stays as it was created.
    /// </summary>
    private static ShadowListSessionsResponse Deny(ShadowListSessionsResponse response, string reason)
    {
        response.Allowed = false;
        response.DenyReason = reason;
        return response;
    }
}
