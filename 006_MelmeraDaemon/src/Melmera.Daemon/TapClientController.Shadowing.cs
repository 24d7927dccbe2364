/*
 * Passes shadowing commands to the shadowing router, which reaches a target member over the mesh.
 * FindPeer resolves the target against the current node map into a network id and an assigned IP,
 * and the router addresses the member by that pair. ShadowStartAsync records each accepted session
 * id in shadowSessions. ShadowStopAsync forwards a stop only for ids it finds there, so a session
 * can be stopped only through this controller that started it. Listing waits up to 8 seconds for
 * the router, and starting up to 40 seconds.
 */
using System.Collections.Concurrent;
using Melmera.Daemon.Shadowing;

namespace Melmera.Daemon;

/// <summary>The shadowing commands: they reach the target member's router over the mesh.</summary>
internal sealed partial class TapClientController
{
    private static readonly TimeSpan ShadowListTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan ShadowStartTimeout = TimeSpan.FromSeconds(40);

    /// <summary>
    /// Holds the shadow session ids accepted through ShadowStartAsync. Only the keys are read; the
    /// byte values never are.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, byte> shadowSessions = new();

    public async Task<DaemonCommandResult> ShadowListSessionsAsync(string target, CancellationToken cancellationToken)
    {
        if (ResolveShadowTarget(target) is not { } resolved)
        {
            return DaemonCommandResult.Failed("peer_not_found", $"No peer '{target}' in this device's network.");
        }

        // The response is copied even when Allowed is false, so the caller still sees the deny
        // reason and the consent flags. A null DenyReason becomes an empty string.
        var response = await shadowRouter.ListSessionsAsync(resolved.NetworkId, resolved.Ip, ShadowListTimeout);
        return new DaemonCommandResult
        {
            Success = true,
            Shadow = new DaemonShadowSnapshot
            {
                Allowed = response.Allowed,
                DenyReason = response.DenyReason ?? string.Empty,
                ControlAllowed = response.ControlAllowed,
                ConsentRequired = response.ConsentRequired,
                Sessions = response.Sessions.Select(s => new DaemonShadowSessionInfo { SessionId = s.SessionId, SessionType = s.SessionType, UserName = s.UserName, State = s.State }).ToList(),
            },
        };
    }

    public async Task<DaemonCommandResult> ShadowStartAsync(string target, uint targetSessionId, bool wantControl, string captureAlgorithm, string? callerSid, CancellationToken cancellationToken)
    {
        if (ResolveShadowTarget(target) is not { } resolved)
        {
            return DaemonCommandResult.Failed("peer_not_found", $"No peer '{target}' in this device's network.");
        }

        var outcome = await shadowRouter.StartShadowAsync(resolved.NetworkId, resolved.Ip, targetSessionId, wantControl, captureAlgorithm, callerSid ?? string.Empty, ShadowStartTimeout);
        // Only accepted sessions are recorded. A refused start leaves nothing for ShadowStopAsync
        // to find.
        if (outcome.Accepted)
        {
            shadowSessions[outcome.ShadowSessionId] = 0;
        }

        // A refusal still returns the Shadow snapshot, carrying the router's deny reason.
        return new DaemonCommandResult
        {
            Success = outcome.Accepted,
            Code = outcome.Accepted ? null : "shadow_denied",
            Error = outcome.Accepted ? null : $"Shadowing was refused: {outcome.DenyReason}.",
            Shadow = new DaemonShadowSnapshot
            {
                Allowed = outcome.Accepted,
                DenyReason = outcome.DenyReason,
                ShadowSessionId = outcome.ShadowSessionId,
                ViewPipeName = outcome.ViewPipeName,
                Width = outcome.Width,
                Height = outcome.Height,
                ControlGranted = outcome.ControlGranted,
            },
        };
    }

    public async Task<DaemonCommandResult> ShadowStopAsync(ulong shadowSessionId, CancellationToken cancellationToken)
    {
        // TryRemove makes each id single-use: a second stop, or two racing stops for one id, fail
        // with unknown_shadow_session. The id is removed before the router is called, so it is
        // gone even if StopShadowAsync throws.
        if (!shadowSessions.TryRemove(shadowSessionId, out _))
        {
            return DaemonCommandResult.Failed("unknown_shadow_session", $"No shadow session {shadowSessionId} was started here.");
        }

        await shadowRouter.StopShadowAsync(shadowSessionId);
        return new DaemonCommandResult { Success = true, Message = $"Shadow session {shadowSessionId} stopped." };
    }

    /// <summary>The target member (name or assigned IP) as the router addresses it: network id and IP.</summary>
    private (string NetworkId, string Ip)? ResolveShadowTarget(string target) =>
        membership.Current is { } map && FindPeer(map, target) is { } peer ? (map.NetworkId, peer.AssignedIp) : null;
}
