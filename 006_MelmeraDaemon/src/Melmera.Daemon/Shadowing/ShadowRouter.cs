/*
 * Routes in-band shadowing messages for both sides of a remote-session view. As host, it checks
 * each start request against policy, the ACL and the target session's user, runs one
 * ShadowSessionBridge per accepted session and writes audit entries for it. As viewer, it sends
 * list and start requests and matches the replies to waiting callers by request id. ExecuteAsync
 * wakes every two seconds to attach OnAppPayload to whichever NodeManager is currently active and
 * to re-check every live bridge. Session traffic goes straight to the bridge or viewer session
 * keyed by shadow session id, while requests and replies run on the thread pool through
 * DispatchAsync.
 */
using System.Collections.Concurrent;
using System.Text.Json;

using RALRAREX.Networking;
using MelmeraDaemon;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Melmera.Shadowing;

namespace Melmera.Daemon.Shadowing;

// Entry point for Shadowing traffic. Rides the active NodeManager instead of opening
// its own transport: shadow messages arrive as app payloads, and the NodeManager
// raises AppPayloadReceived with the sender's Node already resolved.
internal sealed class ShadowRouter : BackgroundService
{
    /// <summary>
    /// Sets the pause between passes of the ExecuteAsync loop, so a changed NodeManager or a
    /// revoked permission is noticed within about this long.
    /// </summary>
    private static readonly TimeSpan RebindInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Each audit window is handed to a ShadowSessionEventCoalescer, whose TryAdmit decides per
    /// session whether an event is written. The chat window is far longer than the others.
    /// </summary>
    private static readonly TimeSpan SasAuditWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ClipboardAuditWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ChatAuditWindow = TimeSpan.FromDays(365);
    private static readonly TimeSpan FileAuditWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Supplies the currently active NodeManager, which may change while the service runs;
    /// EnsureBound follows it.
    /// </summary>
    private readonly NetworkDataPlaneManager dataPlaneManager;
    /// <summary>
    /// Holds the active shadowing policy: the allow flag, the inbound ACL JSON and the peer
    /// identities resolved from node keys.
    /// </summary>
    private readonly MembershipSynchronizationService membershipService;
    private readonly PeerRoutingService peerRoutingService;
    private readonly IShadowSessionResolver sessionResolver;
    private readonly IShadowHostLauncher hostLauncher;
    private readonly ShadowAuditSink auditSink;
    private readonly IOptions<TapClientOptions> options;
    private readonly ILogger<ShadowRouter> logger;

    private readonly object bindLock = new();
    /// <summary>
    /// Holds host-side sessions, keyed by shadow session id. An entry is added before StartAsync
    /// and removed on a start failure or by the bridge's Ended handler.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, ShadowSessionBridge> bridges = new();
    /// <summary>
    /// Holds the audit context of each bridge that StartAsync accepted. Every Record method needs
    /// an entry here, so events for an unknown or not-yet-started session are dropped.
    /// EmitTerminated removes the entry.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, ShadowSessionAuditContext> sessionAudit = new();
    private readonly ShadowSessionEventCoalescer sasAudit = new(SasAuditWindow);
    /// <summary>
    /// Stores the last clipboard and audio values that were audited per session, so heartbeats that
    /// repeat an unchanged value produce no entry.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, bool> clipboardAuditState = new();
    private readonly ConcurrentDictionary<ulong, bool> audioAuditState = new();
    /// <summary>
    /// The audio coalescer is built with the clipboard window rather than a window of its own.
    /// </summary>
    private readonly ShadowSessionEventCoalescer audioAudit = new(ClipboardAuditWindow);
    private readonly ShadowSessionEventCoalescer clipboardAudit = new(ClipboardAuditWindow);
    private readonly ShadowSessionEventCoalescer chatAudit = new(ChatAuditWindow);
    private readonly ShadowSessionEventCoalescer fileOfferedAudit = new(FileAuditWindow);
    private readonly ShadowSessionEventCoalescer fileSentAudit = new(FileAuditWindow);
    private readonly ShadowSessionEventCoalescer fileFailedAudit = new(FileAuditWindow);
    /// <summary>
    /// Maps each pending viewer-side request id to the caller awaiting its reply. The entry exists
    /// only while ListSessionsAsync or StartShadowAsync is awaiting, so replies that arrive late or
    /// carry an unknown id are dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ShadowListSessionsResponse>> pendingLists = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ShadowStartOutcome>> pendingStarts = new();
    /// <summary>
    /// Holds viewer-side sessions, keyed by the shadow session id the host returned in
    /// StartAccepted.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, ShadowViewerSession> viewerSessions = new();

    /// <summary>
    /// Both fields change only under bindLock. The handler delegate is stored so that Unbind
    /// detaches exactly the delegate EnsureBound attached.
    /// </summary>
    private NodeManager? boundManager;
    private Action<Node, byte[]>? handler;

    public ShadowRouter(
        NetworkDataPlaneManager dataPlaneManager,
        MembershipSynchronizationService membershipService,
        PeerRoutingService peerRoutingService,
        IShadowSessionResolver sessionResolver,
        IShadowHostLauncher hostLauncher,
        ShadowAuditSink auditSink,
        IOptions<TapClientOptions> options,
        ILogger<ShadowRouter> logger)
    {
        this.dataPlaneManager = dataPlaneManager;
        this.membershipService = membershipService;
        this.peerRoutingService = peerRoutingService;
        this.sessionResolver = sessionResolver;
        this.hostLauncher = hostLauncher;
        this.auditSink = auditSink;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Each pass binds first and then sweeps, so a newly active manager is attached before
        // bridges are re-checked. On shutdown the canceled delay breaks out of the loop and Unbind
        // detaches the handler.
        while (!stoppingToken.IsCancellationRequested)
        {
            EnsureBound();
            await SweepTargetBridgesAsync();
            try
            {
                await Task.Delay(RebindInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        Unbind();
    }

    private async Task SweepTargetBridgesAsync()
    {
        // Skips the policy lookups when there is no host session to check.
        if (this.bridges.IsEmpty)
        {
            return;
        }

        // Reads the policy once per sweep, so every bridge in this pass is judged against the same
        // allow flag and ACL.
        var allowShadowing = this.membershipService.TryGetActiveAllowShadowing();
        var (inboundJson, _) = this.membershipService.GetActiveShadowingAclJson();

        // ConcurrentDictionary.Values returns a snapshot. Bridges that are removed by their Ended
        // handler during TerminateAsync therefore do not disturb this loop.
        foreach (var bridge in this.bridges.Values)
        {
            string? reason = null;
            // Reasons are checked in priority order: a stale heartbeat, then shadowing being
            // disabled, then the full start gate. Only the first reason that matches is used.
            if (bridge.IsHeartbeatStale)
            {
                reason = "heartbeat_timeout";
            }
            else if (!allowShadowing)
            {
                reason = "policy";
            }
            else
            {
                ShadowSessionUser? user = null;
                if (this.sessionResolver.TryResolveSessionUser(
                    bridge.TargetSessionId,
                    out var userName,
                    out var userGroups))
                {
                    user = new ShadowSessionUser(userName, userGroups);
                }

                // Re-runs the start gate as if the viewer were asking again for the control it was
                // given at start. A bridge with no audit context counts as view-only.
                var controlGranted = this.sessionAudit.TryGetValue(bridge.ShadowSessionId, out var started)
                    && started.ControlGranted;
                var decision = ShadowStartGate.Evaluate(
                    this.sessionResolver.IsSupported,
                    allowShadowing,
                    bridge.ViewerIdentity,
                    inboundJson,
                    user,
                    controlGranted);
                if (!decision.Allowed)
                {
                    reason = decision.DenyReason;
                }
                else if (controlGranted && !decision.ControlGranted)
                {
                    // Input control was withdrawn; a control-granted session can't drop to view-only in place.
                    reason = "acl";
                }
            }

            if (reason is not null)
            {
                // A heartbeat timeout is not a permission change, so it gets no "revoked" entry. A
                // revocation for a bridge with no audit context is not written either.
                if (reason != "heartbeat_timeout"
                    && this.sessionAudit.TryGetValue(bridge.ShadowSessionId, out var context))
                {
                    this.auditSink.Record(new ShadowAuditEntry
                    {
                        EventType = "revoked",
                        ShadowSessionId = bridge.ShadowSessionId,
                        ViewerClientId = context.ViewerClientId,
                        ViewerAssignedIp = context.ViewerAssignedIp,
                        TargetSessionId = context.TargetSessionId,
                        TargetUser = context.TargetUser,
                        DenyReason = reason
                    });
                }

                // Terminates the bridge with the reason; removal from bridges and the "terminated"
                // entry are left to the bridge's Ended handler.
                await bridge.TerminateAsync(reason);
            }
        }
    }

    private void EnsureBound()
    {
        // Leaves any current binding in place when no manager is active, so the next pass tries
        // again.
        if (!this.dataPlaneManager.TryGetActiveNodeManager(out var manager) || manager is null)
        {
            return;
        }

        lock (this.bindLock)
        {
            // When the active manager is the same instance, nothing is done. Otherwise the old
            // manager is detached before the new one is attached, so at most one manager feeds
            // this router. Unbind takes the same lock again, which Monitor allows on the owning
            // thread.
            if (ReferenceEquals(this.boundManager, manager))
            {
                return;
            }

            Unbind();
            this.handler = this.OnAppPayload;
            manager.AppPayloadReceived += this.handler;
            this.boundManager = manager;
            this.logger.LogDebug(
                "shadow.router.bound supported={Supported}",
                this.sessionResolver.IsSupported);
        }
    }

    private void Unbind()
    {
        lock (this.bindLock)
        {
            // Handles the case where binding never happened, for example when ExecuteAsync stops
            // before any manager became active.
            if (this.boundManager is not null && this.handler is not null)
            {
                this.boundManager.AppPayloadReceived -= this.handler;
            }

            this.boundManager = null;
            this.handler = null;
        }
    }

    private void OnAppPayload(Node node, byte[] payload)
    {
        // Payloads that do not decode as a shadow message are ignored, because other app traffic
        // shares this event.
        if (!ShadowCodec.TryDecodeInBand(payload, out var message))
        {
            return;
        }

        var target = ShadowMessageRouting.Classify(message.Type);
        // Every session-traffic case returns here on the receive thread. Only the request and
        // reply targets fall past the switch into DispatchAsync.
        switch (target)
        {
            case ShadowRouteTarget.ToBridge:
                // Messages for a session id that is not held are dropped silently.
                if (this.bridges.TryGetValue(message.SessionId, out var targetBridge))
                {
                    targetBridge.Enqueue(message);
                }
                return;
            case ShadowRouteTarget.ToViewerSession:
                if (this.viewerSessions.TryGetValue(message.SessionId, out var viewerSession))
                {
                    viewerSession.Enqueue(message);
                }
                return;
            case ShadowRouteTarget.Bidirectional:
                // For bidirectional types the host-side bridge is tried before the viewer-side
                // session with the same id.
                if (this.bridges.TryGetValue(message.SessionId, out var hostBridge))
                {
                    hostBridge.Enqueue(message);
                }
                else if (this.viewerSessions.TryGetValue(message.SessionId, out var hostSession))
                {
                    hostSession.Enqueue(message);
                }
                return;
            case ShadowRouteTarget.None:
                return;
        }

        // Off the NodeManager dispatch loop: starting a shadow blocks on the host
        // spawn, and it must never stall the shared receive loop.
        _ = Task.Run(() => this.DispatchAsync(node, message, target));
    }

    private void ObserveViewerMessage(ulong shadowSessionId, ShadowMessage message)
    {
        // Mirrors viewer traffic into audit records. A heartbeat may carry both clipboard and
        // audio flags, so each flag is parsed and checked separately.
        if (message.Type == ShadowMessageType.SasRequested)
        {
            this.RecordSasRequested(shadowSessionId);
        }
        else if (message.Type == ShadowMessageType.Heartbeat)
        {
            this.RecordClipboardStateChange(shadowSessionId, message.Body);
            this.RecordAudioStateChange(shadowSessionId, message.Body);
        }
        else if (message.Type == ShadowMessageType.ChatMessage)
        {
            this.RecordSessionEvent(shadowSessionId, "chat_opened", this.chatAudit);
        }
        else if (message.Type == ShadowMessageType.FileTransferOffer)
        {
            this.RecordSessionEvent(shadowSessionId, "file_offered", this.fileOfferedAudit);
        }
    }

    private void ObserveHostMessage(ulong shadowSessionId, ShadowMessage message)
    {
        // Only file transfer status messages from the host are audited. The status body is parsed,
        // and any state other than the ones listed below records nothing.
        if (message.Type != ShadowMessageType.FileTransferStatus)
        {
            return;
        }

        var state = Deserialize(message.Body, ShadowJsonContext.Default.ShadowFileTransferStatus)?.State;
        // A state of "complete" maps to file_sent, while "failed" and "rejected" both map to
        // file_failed.
        if (state == "complete")
        {
            this.RecordSessionEvent(shadowSessionId, "file_sent", this.fileSentAudit);
        }
        else if (state == "failed" || state == "rejected")
        {
            this.RecordSessionEvent(shadowSessionId, "file_failed", this.fileFailedAudit);
        }
    }

    private async Task DispatchAsync(Node node, ShadowMessage message, ShadowRouteTarget target)
    {
        // Runs on the thread pool, so any exception is caught and logged here instead of going
        // unobserved.
        try
        {
            switch (target)
            {
                case ShadowRouteTarget.ListRequest:
                    await this.HandleListSessionsAsync(node, message);
                    break;
                case ShadowRouteTarget.StartRequest:
                    await this.HandleStartShadowAsync(node, message);
                    break;
                case ShadowRouteTarget.ListResponse:
                    this.CompletePendingList(message);
                    break;
                case ShadowRouteTarget.StartResponse:
                    this.CompletePendingStart(message);
                    break;
            }
        }
        catch (Exception exception)
        {
            this.logger.LogWarning(exception, "shadow.router.dispatch type={Type} failed", message.Type);
        }
    }

    private async Task HandleListSessionsAsync(Node node, ShadowMessage message)
    {
        var request = Deserialize(message.Body, ShadowJsonContext.Default.ShadowListSessionsRequest);
        // A missing or malformed body still gets a reply, carrying an empty request id, which the
        // viewer cannot match to a pending request.
        var requestId = request?.RequestId ?? string.Empty;

        var response = this.BuildListSessionsResponse(node, requestId);

        // The reply echoes the request's session id and sequence number.
        await this.SendAsync(
            node,
            ShadowMessageType.ListResponse,
            message.SessionId,
            message.Sequence,
            JsonSerializer.SerializeToUtf8Bytes(response, ShadowJsonContext.Default.ShadowListSessionsResponse));
    }

    private ShadowListSessionsResponse BuildListSessionsResponse(Node node, string requestId)
    {
        var viewer = this.membershipService.TryResolvePeerIdentityByNodeKey(node.NodePublicKey);

        // Identity comes strictly from the local node manager's view of the peer's
        // node key — never from the request body.
        var identity = viewer is null
            ? null
            : new ShadowingViewerIdentity(
                viewer.Value.PublicKeyBase64,
                viewer.Value.IpAddress,
                viewer.Value.Groups,
                ShadowViewerLabel.Compose(viewer.Value.DisplayName, viewer.Value.PublicKeyBase64));

        var (inboundJson, _) = this.membershipService.GetActiveShadowingAclJson();
        // Passes the session enumerator itself rather than its result, which leaves Build to
        // decide whether sessions are listed at all.
        var response = ShadowListSessionsResponder.Build(
            requestId,
            this.sessionResolver.IsSupported,
            this.membershipService.TryGetActiveAllowShadowing(),
            identity,
            inboundJson,
            this.sessionResolver.EnumerateSessions);

        // Logs only the peer's public key, or a fixed placeholder when the node key resolves to no
        // known peer.
        var viewerLabel = viewer?.PublicKeyBase64 ?? "<unknown>";
        this.logger.LogInformation(
            "shadow.listsessions viewer={Client} allowed={Allowed} reason={Reason} sessions={Count}",
            viewerLabel,
            response.Allowed,
            response.DenyReason ?? "-",
            response.Sessions.Count);
        return response;
    }

    private async Task HandleStartShadowAsync(Node node, ShadowMessage message)
    {
        var request = Deserialize(message.Body, ShadowJsonContext.Default.ShadowStartRequest);
        // An undecodable start request gets no reply; the viewer then waits until its own timeout.
        if (request is null)
        {
            return;
        }

        // The viewer's identity comes only from the sender's node key, as in the list path.
        var viewerIdentity = this.membershipService.TryResolvePeerIdentityByNodeKey(node.NodePublicKey);
        var viewer = viewerIdentity is null
            ? null
            : new ShadowingViewerIdentity(
                viewerIdentity.Value.PublicKeyBase64,
                viewerIdentity.Value.IpAddress,
                viewerIdentity.Value.Groups,
                ShadowViewerLabel.Compose(viewerIdentity.Value.DisplayName, viewerIdentity.Value.PublicKeyBase64));

        var (inboundJson, _) = this.membershipService.GetActiveShadowingAclJson();

        ShadowSessionUser? user = null;
        // The session user is looked up only when the platform supports shadowing. Otherwise user
        // stays null and the gate decides without it.
        if (this.sessionResolver.IsSupported
            && this.sessionResolver.TryResolveSessionUser(request.TargetSessionId, out var userName, out var userGroups))
        {
            user = new ShadowSessionUser(userName, userGroups);
        }

        var decision = ShadowStartGate.Evaluate(
            this.sessionResolver.IsSupported,
            this.membershipService.TryGetActiveAllowShadowing(),
            viewer,
            inboundJson,
            user,
            request.WantControl);
        this.logger.LogInformation(
            "shadow.start viewer={Client} session={Session} allowed={Allowed} reason={Reason}",
            viewerIdentity?.PublicKeyBase64 ?? "<unknown>",
            request.TargetSessionId,
            decision.Allowed,
            decision.DenyReason);

        // A denial is both audited and answered with StartDenied. The reply uses session id 0 and
        // sequence 0, because no shadow session exists yet and the viewer matches the reply by
        // request id.
        if (!decision.Allowed)
        {
            this.auditSink.Record(new ShadowAuditEntry
            {
                EventType = "denied",
                ViewerClientId = viewerIdentity?.PublicKeyBase64 ?? string.Empty,
                ViewerAssignedIp = viewerIdentity?.IpAddress ?? string.Empty,
                TargetSessionId = request.TargetSessionId,
                TargetUser = user?.UserName ?? string.Empty,
                DenyReason = decision.DenyReason ?? string.Empty,
                ConsentRequired = decision.ConsentRequired,
                ControlGranted = decision.ControlGranted
            });
            await this.SendAsync(
                node,
                ShadowMessageType.StartDenied,
                0,
                0,
                JsonSerializer.SerializeToUtf8Bytes(new ShadowStartDenied
                {
                    RequestId = request.RequestId,
                    Reason = decision.DenyReason
                }, ShadowJsonContext.Default.ShadowStartDenied));
            return;
        }

        var shadowSessionId = NewShadowSessionId();

        var bridge = new ShadowSessionBridge(
            shadowSessionId,
            request.RequestId,
            node,
            viewer!,
            request.TargetSessionId,
            decision.ControlGranted,
            decision.ConsentRequired,
            viewer!.DisplayName,
            request.CaptureAlgorithm,
            this.ResolveHostExecutablePath(),
            this.hostLauncher,
            this.logger);
        // The observers capture this session's id, so every audit record they produce is keyed to
        // this bridge.
        bridge.ViewerMessageObserver = message => this.ObserveViewerMessage(shadowSessionId, message);
        bridge.HostMessageObserver = message => this.ObserveHostMessage(shadowSessionId, message);
        // The Ended handler writes the terminated audit entry and clears coalescer state before it
        // removes the bridge. Disposal is not awaited.
        bridge.Ended += id =>
        {
            this.EmitTerminated(id);
            if (this.bridges.TryRemove(id, out var ended))
            {
                _ = ended.DisposeAsync();
            }
        };
        // The bridge is registered before StartAsync runs, so messages for the new id that arrive
        // during startup can already reach it.
        this.bridges[shadowSessionId] = bridge;

        var accepted = await bridge.StartAsync();
        // A failed start leaves no audit trail and no audit context, so Ended would find no
        // context and record nothing.
        if (!accepted)
        {
            if (this.bridges.TryRemove(shadowSessionId, out var failed))
            {
                await failed.DisposeAsync();
            }
            return;
        }

        // Audit context is created only after the bridge accepts the start. Its StartedAtUtc is
        // later used by EmitTerminated to compute the session's duration.
        this.sessionAudit[shadowSessionId] = new ShadowSessionAuditContext(
            viewerIdentity?.PublicKeyBase64 ?? string.Empty,
            viewerIdentity?.IpAddress ?? string.Empty,
            request.TargetSessionId,
            user?.UserName ?? string.Empty,
            decision.ControlGranted,
            decision.ConsentRequired,
            DateTime.UtcNow);

        this.auditSink.Record(new ShadowAuditEntry
        {
            EventType = "started",
            ShadowSessionId = shadowSessionId,
            ViewerClientId = viewerIdentity?.PublicKeyBase64 ?? string.Empty,
            ViewerAssignedIp = viewerIdentity?.IpAddress ?? string.Empty,
            TargetSessionId = request.TargetSessionId,
            TargetUser = user?.UserName ?? string.Empty,
            ControlGranted = decision.ControlGranted,
            ConsentRequired = decision.ConsentRequired
        });
    }

    private void RecordSasRequested(ulong shadowSessionId)
    {
        // Writes sas_requested only for a started session whose coalescer admits the event at the
        // current tick count.
        if (!this.sessionAudit.TryGetValue(shadowSessionId, out var context)
            || !this.sasAudit.TryAdmit(shadowSessionId, Environment.TickCount64))
        {
            return;
        }

        this.auditSink.Record(new ShadowAuditEntry
        {
            EventType = "sas_requested",
            ShadowSessionId = shadowSessionId,
            ViewerClientId = context.ViewerClientId,
            ViewerAssignedIp = context.ViewerAssignedIp,
            TargetSessionId = context.TargetSessionId,
            TargetUser = context.TargetUser,
            ControlGranted = context.ControlGranted,
            ConsentRequired = context.ConsentRequired
        });
    }

    /// <summary>
    /// A shared recorder for the chat and file events. The caller chooses the coalescer, so each
    /// event type is gated independently for each session.
    /// </summary>
    private void RecordSessionEvent(ulong shadowSessionId, string eventType, ShadowSessionEventCoalescer coalescer)
    {
        if (!this.sessionAudit.TryGetValue(shadowSessionId, out var context)
            || !coalescer.TryAdmit(shadowSessionId, Environment.TickCount64))
        {
            return;
        }

        this.auditSink.Record(new ShadowAuditEntry
        {
            EventType = eventType,
            ShadowSessionId = shadowSessionId,
            ViewerClientId = context.ViewerClientId,
            ViewerAssignedIp = context.ViewerAssignedIp,
            TargetSessionId = context.TargetSessionId,
            TargetUser = context.TargetUser,
            ControlGranted = context.ControlGranted,
            ConsentRequired = context.ConsentRequired
        });
    }

    private void RecordAudioStateChange(ulong shadowSessionId, ReadOnlyMemory<byte> heartbeatBody)
    {
        // A heartbeat without an audio flag leaves the stored state untouched.
        var heartbeat = Deserialize(heartbeatBody, ShadowJsonContext.Default.ShadowHeartbeat);
        if (heartbeat?.Audio is not { } audioEnabled)
        {
            return;
        }

        var knownBefore = this.audioAuditState.TryGetValue(shadowSessionId, out var previous);
        // When the first flag seen is false, it is stored silently. A session that starts with
        // audio off logs nothing, and a later change to true logs audio_enabled.
        if (!knownBefore && !audioEnabled)
        {
            this.audioAuditState[shadowSessionId] = false;
            return;
        }

        if (knownBefore && previous == audioEnabled)
        {
            return;
        }

        // The state is saved only after context lookup and coalescer admission succeed. If either
        // fails, the stored value stays old, so a later heartbeat carrying the same new value
        // tries again.
        if (!this.sessionAudit.TryGetValue(shadowSessionId, out var context))
        {
            return;
        }

        if (!this.audioAudit.TryAdmit(shadowSessionId, Environment.TickCount64))
        {
            return;
        }

        this.audioAuditState[shadowSessionId] = audioEnabled;
        this.auditSink.Record(new ShadowAuditEntry
        {
            EventType = audioEnabled ? "audio_enabled" : "audio_disabled",
            ShadowSessionId = shadowSessionId,
            ViewerClientId = context.ViewerClientId,
            ViewerAssignedIp = context.ViewerAssignedIp,
            TargetSessionId = context.TargetSessionId,
            TargetUser = context.TargetUser,
            ControlGranted = context.ControlGranted,
            ConsentRequired = context.ConsentRequired
        });
    }

    /// <summary>
    /// Follows the same rules as RecordAudioStateChange. For example, heartbeats carrying false,
    /// false, true, true produce one silent store, nothing, one clipboard_enabled entry and then
    /// nothing.
    /// </summary>
    private void RecordClipboardStateChange(ulong shadowSessionId, ReadOnlyMemory<byte> heartbeatBody)
    {
        var heartbeat = Deserialize(heartbeatBody, ShadowJsonContext.Default.ShadowHeartbeat);
        if (heartbeat?.ClipboardSync is not { } clipboardEnabled)
        {
            return;
        }

        var knownBefore = this.clipboardAuditState.TryGetValue(shadowSessionId, out var previous);
        if (!knownBefore && !clipboardEnabled)
        {
            this.clipboardAuditState[shadowSessionId] = false;
            return;
        }

        if (knownBefore && previous == clipboardEnabled)
        {
            return;
        }

        if (!this.sessionAudit.TryGetValue(shadowSessionId, out var context))
        {
            return;
        }

        if (!this.clipboardAudit.TryAdmit(shadowSessionId, Environment.TickCount64))
        {
            return;
        }

        this.clipboardAuditState[shadowSessionId] = clipboardEnabled;

        this.auditSink.Record(new ShadowAuditEntry
        {
            EventType = clipboardEnabled ? "clipboard_enabled" : "clipboard_disabled",
            ShadowSessionId = shadowSessionId,
            ViewerClientId = context.ViewerClientId,
            ViewerAssignedIp = context.ViewerAssignedIp,
            TargetSessionId = context.TargetSessionId,
            TargetUser = context.TargetUser,
            ControlGranted = context.ControlGranted,
            ConsentRequired = context.ConsentRequired
        });
    }

    private void EmitTerminated(ulong shadowSessionId)
    {
        // Clears every per-session coalescer and flag before the context check, so state is
        // dropped even for sessions that never got audit context.
        this.sasAudit.Forget(shadowSessionId);
        this.clipboardAudit.Forget(shadowSessionId);
        this.chatAudit.Forget(shadowSessionId);
        this.fileOfferedAudit.Forget(shadowSessionId);
        this.fileSentAudit.Forget(shadowSessionId);
        this.fileFailedAudit.Forget(shadowSessionId);
        this.audioAudit.Forget(shadowSessionId);
        this.audioAuditState.TryRemove(shadowSessionId, out _);
        this.clipboardAuditState.TryRemove(shadowSessionId, out _);
        if (!this.sessionAudit.TryRemove(shadowSessionId, out var context))
        {
            return;
        }

        // Clamped at zero so a wall clock set backwards never yields a negative duration.
        var durationMs = (long)Math.Max(0, (DateTime.UtcNow - context.StartedAtUtc).TotalMilliseconds);
        this.auditSink.Record(new ShadowAuditEntry
        {
            EventType = "terminated",
            ShadowSessionId = shadowSessionId,
            ViewerClientId = context.ViewerClientId,
            ViewerAssignedIp = context.ViewerAssignedIp,
            TargetSessionId = context.TargetSessionId,
            TargetUser = context.TargetUser,
            ControlGranted = context.ControlGranted,
            ConsentRequired = context.ConsentRequired,
            DurationMs = durationMs
        });
    }

    private string ResolveHostExecutablePath()
    {
        // A non-blank configured path is used as given. Otherwise the host executable is expected
        // next to the daemon's own binaries.
        var configured = this.options.Value.Shadowing.HostExecutablePath;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        return Path.Combine(AppContext.BaseDirectory, "melmera-tray.exe");
    }

    // Random per-session id so two viewers can never collide; 0 stays reserved for
    // daemon-level control frames.
    private static ulong NewShadowSessionId()
    {
        // Takes the first eight bytes of a new GUID as the id and maps the single value 0 to 1.
        var value = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
        return value == 0 ? 1UL : value;
    }

    // Viewer-side: asks the tunnel peer at targetIp which sessions can be shadowed.
    public async Task<ShadowListSessionsResponse> ListSessionsAsync(string networkId, string targetIp, TimeSpan timeout)
    {
        // Resolving the node has its own timeout. The reply wait below starts a fresh one after
        // the send, so the total can reach about twice the timeout.
        using var resolveCts = new CancellationTokenSource(timeout);
        var node = await this.ResolveTargetNodeAsync(networkId, targetIp, resolveCts.Token);
        if (node is null)
        {
            return new ShadowListSessionsResponse { Allowed = false, DenyReason = "no_session" };
        }

        var requestId = Guid.NewGuid().ToString("n");
        // RunContinuationsAsynchronously keeps this caller's continuation from running inline on
        // the dispatch task that completes the request.
        var tcs = new TaskCompletionSource<ShadowListSessionsResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        this.pendingLists[requestId] = tcs;
        try
        {
            // A failed send is only logged, so in that case this call waits out the full timeout
            // and returns "timeout".
            await this.SendAsync(
                node,
                ShadowMessageType.ListRequest,
                0,
                0,
                JsonSerializer.SerializeToUtf8Bytes(
                    new ShadowListSessionsRequest { RequestId = requestId },
                    ShadowJsonContext.Default.ShadowListSessionsRequest));

            using var timeoutCts = new CancellationTokenSource(timeout);
            // TrySetResult lets the timeout and the real reply race safely, because whichever
            // completes first wins and the other is ignored.
            await using var registration = timeoutCts.Token.Register(() =>
                tcs.TrySetResult(new ShadowListSessionsResponse { Allowed = false, DenyReason = "timeout" }));
            return await tcs.Task;
        }
        finally
        {
            // Removing the entry makes any late reply find no waiter in CompletePendingList.
            this.pendingLists.TryRemove(requestId, out _);
        }
    }

    // Viewer-side: asks the tunnel peer at targetIp to start shadowing targetSessionId.
    // On success a viewer session is started and its pipe name returned in the outcome.
    public async Task<ShadowStartOutcome> StartShadowAsync(
        string networkId,
        string targetIp,
        uint targetSessionId,
        bool wantControl,
        string captureAlgorithm,
        string viewerSid,
        TimeSpan timeout)
    {
        // On a non-Windows viewer the request returns "unsupported" before any network traffic.
        if (!OperatingSystem.IsWindows())
        {
            return ShadowStartOutcome.Denied("unsupported");
        }

        using var resolveCts = new CancellationTokenSource(timeout);
        var node = await this.ResolveTargetNodeAsync(networkId, targetIp, resolveCts.Token);
        if (node is null)
        {
            return ShadowStartOutcome.Denied("no_session");
        }

        var requestId = Guid.NewGuid().ToString("n");
        var tcs = new TaskCompletionSource<ShadowStartOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        this.pendingStarts[requestId] = tcs;
        try
        {
            await this.SendAsync(
                node,
                ShadowMessageType.StartRequest,
                0,
                0,
                JsonSerializer.SerializeToUtf8Bytes(
                    new ShadowStartRequest
                    {
                        RequestId = requestId,
                        TargetSessionId = targetSessionId,
                        WantControl = wantControl,
                        CaptureAlgorithm = ShadowCaptureAlgorithms.Normalize(captureAlgorithm)
                    },
                    ShadowJsonContext.Default.ShadowStartRequest));

            using var timeoutCts = new CancellationTokenSource(timeout);
            await using var registration = timeoutCts.Token.Register(() =>
                tcs.TrySetResult(ShadowStartOutcome.Denied("timeout")));
            var outcome = await tcs.Task;
            if (!outcome.Accepted)
            {
                return outcome;
            }

            // The viewer session is created only after the host accepts, keyed by the id the host
            // chose, and its pipe name is returned to the caller.
            var viewerSession = new ShadowViewerSession(outcome.ShadowSessionId, node, this.logger, viewerSid);
            viewerSession.Ended += id =>
            {
                if (this.viewerSessions.TryRemove(id, out var ended))
                {
                    _ = ended.DisposeAsync();
                }
            };
            this.viewerSessions[outcome.ShadowSessionId] = viewerSession;
            viewerSession.Start();
            return outcome with { ViewPipeName = viewerSession.ViewPipeName };
        }
        finally
        {
            this.pendingStarts.TryRemove(requestId, out _);
        }
    }

    public async Task StopShadowAsync(ulong shadowSessionId)
    {
        // The session is removed before it is stopped, so its Ended handler finds nothing to
        // remove and does not dispose it a second time. The Stop message is fed into the session
        // as if it came from the target; nothing is sent to the peer here.
        if (this.viewerSessions.TryRemove(shadowSessionId, out var session))
        {
            await session.FeedFromTargetAsync(new ShadowMessage(
                ShadowMessageType.Stop,
                shadowSessionId,
                0,
                JsonSerializer.SerializeToUtf8Bytes(new ShadowStop
                {
                    ShadowSessionId = shadowSessionId,
                    Reason = "viewer_stopped"
                }, ShadowJsonContext.Default.ShadowStop)));
            await session.DisposeAsync();
        }
    }

    private void CompletePendingList(ShadowMessage message)
    {
        var response = Deserialize(message.Body, ShadowJsonContext.Default.ShadowListSessionsResponse);
        // Replies whose body fails to parse, or whose request id has no waiter, are dropped.
        if (response is not null && this.pendingLists.TryGetValue(response.RequestId, out var tcs))
        {
            tcs.TrySetResult(response);
        }
    }

    private void CompletePendingStart(ShadowMessage message)
    {
        // Every StartResponse type other than StartAccepted is parsed as StartDenied.
        if (message.Type == ShadowMessageType.StartAccepted)
        {
            var accepted = Deserialize(message.Body, ShadowJsonContext.Default.ShadowStartAccepted);
            if (accepted is not null && this.pendingStarts.TryGetValue(accepted.RequestId, out var tcs))
            {
                // A successful outcome has no pipe name yet; StartShadowAsync fills it in once the
                // viewer session has started.
                tcs.TrySetResult(new ShadowStartOutcome(true, string.Empty, accepted.ShadowSessionId, accepted.Width, accepted.Height, accepted.ControlGranted, string.Empty));
            }
        }
        else
        {
            var denied = Deserialize(message.Body, ShadowJsonContext.Default.ShadowStartDenied);
            if (denied is not null && this.pendingStarts.TryGetValue(denied.RequestId, out var tcs))
            {
                tcs.TrySetResult(ShadowStartOutcome.Denied(denied.Reason));
            }
        }
    }

    private async Task<Node?> ResolveTargetNodeAsync(string networkId, string targetIp, CancellationToken cancellationToken)
    {
        // A blank network id returns null without any routing lookup, which callers report as
        // "no_session".
        if (string.IsNullOrWhiteSpace(networkId))
        {
            return null;
        }

        return await this.peerRoutingService.EnsurePeerNodeByIpAsync(networkId, targetIp, cancellationToken);
    }

    private async Task SendAsync(Node node, ShadowMessageType type, ulong sessionId, uint sequence, byte[] body)
    {
        var payload = ShadowCodec.EncodeInBand(type, sessionId, sequence, body);
        // Sends with no cancellation token. A missing route is logged rather than thrown, so
        // callers go on as if the message had been sent.
        var sent = await node.TrySendAppPayloadAsync(payload, default);
        if (!sent)
        {
            this.logger.LogWarning(
                "shadow.router.send type={Type} failed (no route)",
                type);
        }
    }

    private static T? Deserialize<T>(ReadOnlyMemory<byte> body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
    {
        // An empty body and malformed JSON both yield default, which is null for the reference
        // types used here. Other exceptions still propagate.
        if (body.Length == 0)
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize(body.Span, typeInfo);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
