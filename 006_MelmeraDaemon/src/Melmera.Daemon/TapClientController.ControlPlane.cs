/*
 * Carries out the control-plane commands (login by key or by link, logout, listing and swapping
 * networks) and adds membership and link details to status and telemetry snapshots. Login by key
 * and network swap subscribe to the next applied node map before calling the server, then wait for
 * it up to FirstMapWait, so the returned status can already reflect the new map. Login by link
 * returns the link at once and completes in a background poll that stores the session when the
 * user finishes. Each command runs inside CallControlPlaneAsync, which turns refusals and gRPC
 * errors into failed results. The daemon state's user email and network name are set on every
 * successful login or swap and cleared on logout.
 */
using ControlPlane.Contracts.V1;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MelmeraDaemon;
using RALRAREX.Networking;

namespace Melmera.Daemon;

/// <summary>The commands that go through the control plane: login, logout, networks.</summary>
internal sealed partial class TapClientController
{
    /// <summary>
    /// Login and swap wait this long for a node map, and WaitForNodeMap drops its handler after the
    /// same span, so the two stay in step.
    /// </summary>
    private static readonly TimeSpan FirstMapWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// With the 10-minute fallback expiry, this allows about 300 polls of one link.
    /// </summary>
    private static readonly TimeSpan LinkPollInterval = TimeSpan.FromSeconds(2);

    private readonly ControlPlaneSession session;
    private readonly MembershipSynchronizationService membership;
    private readonly PeerRoutingService peerRouting;
    private readonly ExitPointService exitPoints;
    private readonly Shadowing.ShadowRouter shadowRouter;
    private readonly TapClientOptions options;

    public TapClientController(
        DaemonRuntimeState state,
        NetworkDataPlaneManager dataPlane,
        ControlPlaneSession session,
        MembershipSynchronizationService membership,
        PeerRoutingService peerRouting,
        ExitPointService exitPoints,
        Shadowing.ShadowRouter shadowRouter,
        IOptions<TapClientOptions> options,
        ILogger<TapClientController> logger)
    {
        this.state = state;
        this.dataPlane = dataPlane;
        this.session = session;
        this.membership = membership;
        this.peerRouting = peerRouting;
        this.exitPoints = exitPoints;
        this.shadowRouter = shadowRouter;
        this.options = options.Value;
        this.logger = logger;
        // A session the ControlPlaneSession already holds fills the user fields in state, so
        // status shows them before any new login.
        if (session.Session is { } saved)
        {
            state.SetUserEmail(saved.UserEmail);
            state.SetNameInNetwork(saved.NameInNetwork);
        }
    }

    private string ClientId => session.ClientId;

    private bool IsRegistered => session.IsRegistered;

    private void CompleteStatus(DaemonStatusSnapshot status)
    {
        // Exit-point status is filled before the map check, so it is called even when no map has
        // been applied yet.
        exitPoints.FillStatus(status, membership.Current);
        if (membership.Current is not { } map)
        {
            return;
        }

        status.IsTagged = map.Self.Tags.Count > 0;
        status.AutoUpdateEnabled = map.Policy.AutoUpdateEnabled;
        // Counts as loaded when either ACL JSON is non-empty.
        status.AclPolicyLoaded = map.InboundAclJson.Length > 0 || map.OutboundAclJson.Length > 0;
        // A network id already in the snapshot wins; the map only fills an empty one, and
        // AssignedIp together with it.
        if (status.NetworkId.Length == 0)
        {
            status.NetworkId = map.NetworkId;
            status.AssignedIp = map.Self.AssignedIp;
        }

        // Each peer's link as the node manager sees it.
        var links = (dataPlane.GetNetworkTelemetrySnapshot()?.Peers ?? []).GroupBy(p => p.PeerFingerprint).ToDictionary(g => g.Key, g => g.First());
        // Map peers and telemetry links are joined by fingerprint, and devices are matched by
        // ClientId; a device with no link entry keeps whatever ConnectionStatus it had. Links are
        // grouped first, so a fingerprint reported twice keeps its first entry instead of making
        // ToDictionary throw.
        foreach (var (fingerprint, peer) in PeersByFingerprint(map))
        {
            var device = status.ConnectableDevices.FirstOrDefault(d => d.ClientId == peer.ClientId);
            if (device is not null && links.TryGetValue(fingerprint, out var link))
            {
                device.ConnectionStatus = new NodeConnectionStatusSnapshot(link.State, link.TransportEndpoint, link.RoundTripTimeMs);
            }
        }
    }

    /// <summary>The map's peers keyed by the fingerprint the node manager reports them under.</summary>
    private static Dictionary<string, NodeMapPeer> PeersByFingerprint(NodeMapState map) =>
        map.Peers.Values.Where(p => !p.NodePublicKey.IsEmpty)
            .GroupBy(p => RelayPeerKeys.ComputeFingerprint(p.NodePublicKey.Span))
            .ToDictionary(g => g.Key, g => g.First());

    private void CompleteTelemetry(DaemonTelemetrySnapshot telemetry)
    {
        if (membership.Current is not { } map)
        {
            return;
        }

        telemetry.NetworkId = map.NetworkId;
        telemetry.NetworkName = map.NetworkName;
        telemetry.DnsShort = state.NameInNetwork.ToLowerInvariant();
        // For example, name "Laptop-1" with suffix "mesh.local" gives "laptop-1.mesh.local"; a
        // blank suffix leaves just "laptop-1".
        telemetry.DnsFqdn = string.IsNullOrWhiteSpace(options.Dns.DomainSuffix) ? telemetry.DnsShort : $"{telemetry.DnsShort}.{options.Dns.DomainSuffix}";
        var known = PeersByFingerprint(map);
        foreach (var peer in telemetry.Peers)
        {
            // A telemetry peer missing from the map gets empty name and IP, overwriting any
            // earlier values.
            var match = known.GetValueOrDefault(peer.Fingerprint);
            peer.PeerName = match?.ComputerName ?? string.Empty;
            peer.OverlayIp = match?.AssignedIp ?? string.Empty;
        }
    }

    private async Task BringDataPlaneUpAsync(CancellationToken cancellationToken)
    {
        // Reconcile first, so membership.Current is the fresh map when exit points are applied and
        // peer names are refreshed.
        await membership.ReconcileAsync(cancellationToken);
        await exitPoints.ApplyAsync(membership.Current);
        membership.RefreshPeerNames();
    }

    public async Task<DaemonCommandResult> LoginWithAuthKeyAsync(string authKey, string? networkId, CancellationToken cancellationToken)
    {
        // A blank key fails here without any server call.
        if (string.IsNullOrWhiteSpace(authKey))
        {
            return DaemonCommandResult.Failed("invalid_request", "An auth key is required.");
        }

        return await CallControlPlaneAsync(async () =>
        {
            // Subscribing before the login call means a map applied while the call is still
            // running is not missed.
            var firstMap = WaitForNodeMap();
            var response = await session.LoginWithAuthKeyAsync(authKey.Trim(), networkId, cancellationToken);
            if (!response.Success)
            {
                return DaemonCommandResult.Failed(ControlPlaneSession.ToCode(response.ErrorCode), response.ErrorMessage);
            }

            state.SetUserEmail(response.UserEmail);
            state.SetNameInNetwork(response.NameInNetwork);
            // WhenAny does not throw if the delay is cancelled; cancellation only cuts the wait
            // short. If no map arrived, NetworkName falls back to empty.
            await Task.WhenAny(firstMap, Task.Delay(FirstMapWait, cancellationToken));
            return new DaemonCommandResult
            {
                Success = true,
                Message = "Logged in.",
                Login = new DaemonLoginSnapshot
                {
                    NetworkId = response.NetworkId,
                    NetworkName = membership.Current?.NetworkName ?? string.Empty,
                    NameInNetwork = response.NameInNetwork,
                    UserEmail = response.UserEmail,
                    UserDisplayName = response.UserDisplayName,
                    ExpiresAtUtc = response.SessionExpiresAt?.ToDateTimeOffset(),
                },
                Status = GetStatus(),
            };
        });
    }

    public Task<DaemonCommandResult> LoginViaLinkAsync(CancellationToken cancellationToken) =>
        CallControlPlaneAsync(async () =>
        {
            var link = await session.RequestLoginLinkAsync(cancellationToken);
            // A link without an expiry is treated as valid for 10 minutes from now.
            var expiresAt = link.ExpiresAt?.ToDateTimeOffset() ?? DateTimeOffset.UtcNow.AddMinutes(10);
            // Fire-and-forget: the poll uses no cancellation token, so it outlives this command
            // and its caller.
            _ = Task.Run(() => PollLoginLinkAsync(link.Code, expiresAt));
            return new DaemonCommandResult
            {
                Success = true,
                Message = "Open the login link to finish logging in.",
                Login = new DaemonLoginSnapshot { LoginUrl = link.LoginUrl, LoginCode = link.Code, ExpiresAtUtc = expiresAt },
            };
        });

    /// <summary>Polls the login link in the background until the user completes it or it expires, then keeps the session.</summary>
    private async Task PollLoginLinkAsync(string code, DateTimeOffset expiresAt)
    {
        // Each pass waits first, so the first poll is made 2 seconds after the link is issued.
        while (DateTimeOffset.UtcNow < expiresAt)
        {
            await Task.Delay(LinkPollInterval);
            try
            {
                var poll = await session.PollLoginLinkAsync(code, CancellationToken.None);
                if (poll.Status == LoginLinkStatus.Completed)
                {
                    // The session comes only from the poll result; the command that created the
                    // link has already returned.
                    session.KeepSession(poll.SessionToken, poll.SessionExpiresAt, poll.UserEmail, poll.UserDisplayName, poll.NameInNetwork);
                    state.SetUserEmail(poll.UserEmail);
                    state.SetNameInNetwork(poll.NameInNetwork);
                    logger.LogInformation("Login link {Code} completed for {User}.", code, poll.UserEmail);
                    return;
                }

                // Expired or Unknown stops polling early; any other status keeps polling until
                // expiresAt.
                if (poll.Status is LoginLinkStatus.Expired or LoginLinkStatus.Unknown)
                {
                    break;
                }
            }
            catch (RpcException ex)
            {
                // A failed RPC does not stop polling; other exception types are not caught and end
                // the background task.
                logger.LogDebug("Polling login link {Code} failed: {Message}", code, ex.Status.Detail);
            }
        }

        // Reached both on break and on timeout, so an Unknown status is also logged as expired.
        logger.LogWarning("Login link {Code} expired before it was used.", code);
    }

    public Task<DaemonCommandResult> LogoutAsync(CancellationToken cancellationToken) =>
        CallControlPlaneAsync(async () =>
        {
            // Without a session, this fails without contacting the server.
            if (session.Session is null)
            {
                return DaemonCommandResult.Failed("not_logged_in", "This device is not logged in.");
            }

            try
            {
                await session.LogoutAsync(cancellationToken);
            }
            finally
            {
                // Runs even when the server logout throws, so the device is logged out locally;
                // the exception still reaches CallControlPlaneAsync, and the result then reports a
                // failure.
                await membership.ClearAsync(cancellationToken);
                state.SetUserEmail(string.Empty);
                state.SetNameInNetwork(string.Empty);
            }

            return new DaemonCommandResult { Success = true, Message = "Logged out.", Status = GetStatus() };
        });

    public Task<DaemonCommandResult> ListUserNetworksAsync(CancellationToken cancellationToken) =>
        CallControlPlaneAsync(async () =>
        {
            if (session.Session is null)
            {
                return DaemonCommandResult.Failed("not_logged_in", "Log in first.");
            }

            // Each network is mapped one-to-one; status codes go through the same ToCode mapping
            // as login errors.
            var response = await session.ListUserNetworksAsync(cancellationToken);
            return new DaemonCommandResult
            {
                Success = true,
                Memberships = response.Networks.Select(network => new DaemonMembershipSnapshot
                {
                    NetworkId = network.NetworkId,
                    NetworkName = network.NetworkName,
                    NameInNetwork = network.NameInNetwork,
                    AssignedIp = network.AssignedIp,
                    IsConnected = network.IsConnected,
                    IsActive = network.IsActiveOnDevice,
                    Status = ControlPlaneSession.ToCode(network.Status),
                    LastSeenAtUtc = network.LastSeenAt?.ToDateTimeOffset(),
                    HasDeviceMembership = network.HasDeviceMembership,
                }).ToList(),
            };
        });

    public Task<DaemonCommandResult> SwapNetworkAsync(string networkId, CancellationToken cancellationToken) =>
        CallControlPlaneAsync(async () =>
        {
            if (session.Session is null)
            {
                return DaemonCommandResult.Failed("not_logged_in", "Log in first.");
            }

            // Filtering by networkId means a map from the old network, applied during the swap,
            // does not end the wait.
            var firstMap = WaitForNodeMap(networkId);
            var response = await session.SwapNetworkAsync(networkId, cancellationToken);
            if (!response.Ok)
            {
                // On refusal, the name in state is left unchanged.
                return DaemonCommandResult.Failed("swap_refused", response.StatusMessage);
            }

            state.SetNameInNetwork(response.NameInNetwork);
            await Task.WhenAny(firstMap, Task.Delay(FirstMapWait, cancellationToken));
            return new DaemonCommandResult { Success = true, Message = response.StatusMessage, Status = GetStatus() };
        });

    /// <summary>Completes when a node map (of <paramref name="networkId"/>, when given) has been applied.</summary>
    private Task WaitForNodeMap(string? networkId = null)
    {
        // Continuations run asynchronously, so awaiting code does not run inside the
        // NodeMapApplied raise.
        var applied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnApplied(NodeMapState map)
        {
            // Network ids are compared ignoring case; with no id, the first applied map matches.
            if (networkId is null || string.Equals(map.NetworkId, networkId, StringComparison.OrdinalIgnoreCase))
            {
                // The handler removes itself on the first match, so later maps do not run it
                // again.
                membership.NodeMapApplied -= OnApplied;
                applied.TrySetResult();
            }
        }

        membership.NodeMapApplied += OnApplied;
        // The callers wait FirstMapWait at most; then the handler goes, whether a map came or the command failed.
        _ = Task.Delay(FirstMapWait).ContinueWith(_ => membership.NodeMapApplied -= OnApplied, TaskScheduler.Default);
        // If no matching map arrives, this task never completes, so callers must bound it with
        // WhenAny, as login and swap do.
        return applied.Task;
    }

    /// <summary>Runs a control-plane command; an unreachable server or a refusal answers a plain failure.</summary>
    private async Task<DaemonCommandResult> CallControlPlaneAsync(Func<Task<DaemonCommandResult>> command)
    {
        try
        {
            return await command();
        }
        catch (ControlPlaneRefusedException ex)
        {
            // A refusal keeps the server's own code and message.
            return DaemonCommandResult.Failed(ex.Code, ex.Message);
        }
        catch (RpcException ex)
        {
            logger.LogWarning("Control plane call failed: {Status} {Detail}", ex.StatusCode, ex.Status.Detail);
            // Only Unauthenticated maps to not_logged_in; every other gRPC status becomes
            // control_plane_unavailable. Exceptions of other types propagate to the caller.
            return DaemonCommandResult.Failed(
                ex.StatusCode == StatusCode.Unauthenticated ? "not_logged_in" : "control_plane_unavailable",
                $"Control plane: {ex.Status.Detail}");
        }
    }
}
