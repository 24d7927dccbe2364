using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RALRAREX.Networking;
using Melmera.Shadowing;

namespace Melmera.Daemon.Shadowing;

/// <summary>
/// Owns one shadow session on the Windows daemon: spawns the per-session
/// host process in the target desktop, owns the host pipe, and bridges frames
/// between the host pipe and the viewer's mesh peer connection.
///
/// Viewer→host frames go from the mesh callback into the inbound queue and are
/// written to the host pipe by a dedicated drain task.
/// </summary>
internal sealed class ShadowSessionBridge : IAsyncDisposable
{
    // The host process takes a moment to start and open its pipe client; give
    // it a generous but bounded window before declaring spawn_failed.
    private static readonly TimeSpan HostConnectTimeout = TimeSpan.FromSeconds(12);

    private readonly ulong shadowSessionId;
    private readonly string requestId;
    private readonly Node viewerNode;
    private readonly uint targetSessionId;
    private readonly bool controlGranted;
    private readonly bool consentRequired;
    private readonly string viewerName;
    private readonly string captureAlgorithm;
    private readonly string hostExecutablePath;
    private readonly IShadowHostLauncher launcher;
    private readonly ILogger logger;

    private NamedPipeServerStream? hostPipe;
    private readonly CancellationTokenSource cts = new();
    private readonly SemaphoreSlim pipeWriteGate = new(1, 1);
    private uint pipeSequence;
    private long lastViewerActivityTicks = Stopwatch.GetTimestamp();

    /// <summary>
    /// Viewer→host messages awaiting the drain task. Decoupling the mesh
    /// callback from the host pipe write keeps a slow pipe from stalling the
    /// viewer receive path.
    /// </summary>
    private readonly ShadowSessionQueue inbound = new();

    private int ended;
    private Task? drainTask;

    /// <summary>
    /// Optional observer of viewer→host messages (the stage-10 telemetry tap).
    /// It is invoked from DrainViewerToHostAsync — a dedicated task — after the
    /// message is dequeued, and must not block.
    /// </summary>
    public Action<ShadowMessage>? ViewerMessageObserver { get; set; }

    /// <summary>
    /// Optional observer of host→viewer messages (the host-side telemetry tap).
    /// Same rules as ViewerMessageObserver: non-blocking.
    /// </summary>
    public Action<ShadowMessage>? HostMessageObserver { get; set; }

    public event Action<ulong>? Ended;

    public ulong ShadowSessionId => shadowSessionId;
    public ShadowingViewerIdentity ViewerIdentity { get; }
    public uint TargetSessionId => targetSessionId;

    public ShadowSessionBridge(
        ulong shadowSessionId,
        string requestId,
        Node viewerNode,
        ShadowingViewerIdentity viewerIdentity,
        uint targetSessionId,
        bool controlGranted,
        bool consentRequired,
        string viewerName,
        string captureAlgorithm,
        string hostExecutablePath,
        IShadowHostLauncher launcher,
        ILogger logger)
    {
        this.shadowSessionId = shadowSessionId;
        this.requestId = requestId;
        this.viewerNode = viewerNode;
        this.ViewerIdentity = viewerIdentity;
        this.targetSessionId = targetSessionId;
        this.controlGranted = controlGranted;
        this.consentRequired = consentRequired;
        this.viewerName = viewerName;
        this.captureAlgorithm = ShadowCaptureAlgorithms.Normalize(captureAlgorithm);
        this.hostExecutablePath = hostExecutablePath;
        this.launcher = launcher;
        this.logger = logger;
    }

    /// <summary>
    /// Sends a stop toward the host and tears the session down.
    ///
    /// Ordering contract: the Stop frame must reach the host BEFORE the pipe
    /// is torn down. The drain task forwards queued messages in order, so:
    ///   1. enqueue the stop and seal the queue (TryWrite fails afterwards),
    ///   2. let the drain task forward it — bounded wait,
    ///   3. cancel + dispose as a fallback.
    /// The stop is an ordinary queued message: nothing that races
    /// termination may write to the host pipe directly, or it would reorder
    /// ahead of the earlier-enqueued Stop.
    /// </summary>
    public async Task TerminateAsync(string reason)
    {
        if (Interlocked.CompareExchange(ref ended, 0, 0) != 0) return;
        logger.LogInformation(
            "shadow.session terminate id={Id} reason={Reason}", shadowSessionId, reason);
        Enqueue(new ShadowMessage(
            ShadowMessageType.Stop,
            shadowSessionId,
            0,
            JsonSerializer.SerializeToUtf8Bytes(
                new ShadowStop { ShadowSessionId = shadowSessionId, Reason = reason },
                ShadowJsonContext.Default.ShadowStop)));
        inbound.Complete();
        if (drainTask is not null)
        {
            try { await drainTask.WaitAsync(TimeSpan.FromMilliseconds(500)); }
            catch { /* best effort */ }
        }
        cts.Cancel();
        RaiseEnded();
    }

    /// <summary>
    /// True when the viewer has been silent past ShadowProtocol.HeartbeatTimeout.
    /// The session manager uses this for the viewer→daemon heartbeat; outbound
    /// frames are host→viewer traffic and do not count as liveness.
    /// </summary>
    public bool IsHeartbeatStale =>
        Stopwatch.GetElapsedTime(Interlocked.Read(ref lastViewerActivityTicks))
            > ShadowProtocol.HeartbeatTimeout;

    /// <summary>
    /// Launches the host, connects its pipe, and starts both pipe pumps.
    /// Returns false if the host could not be started (caller denies the viewer).
    /// </summary>
    public async Task<bool> StartAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            await DenyViewerAsync("unsupported");
            return false;
        }

        hostPipe = CreateHostPipe();
        var commandLine = ShadowHostCommandLine.Build(
            shadowSessionId, controlGranted, consentRequired, captureAlgorithm, viewerName);
        if (!launcher.TryLaunchHost(
                targetSessionId, hostExecutablePath, commandLine, out var hostPid))
        {
            await DenyViewerAsync("spawn_failed");
            return false;
        }
        logger.LogInformation(
            "shadow.session start id={Id} session={Session} hostPid={Pid}",
            shadowSessionId, targetSessionId, hostPid);

        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            connectCts.CancelAfter(HostConnectTimeout);
            await hostPipe.WaitForConnectionAsync(connectCts.Token);
        }
        catch (OperationCanceledException)
        {
            await DenyViewerAsync("spawn_failed");
            return false;
        }

        // The first client on the shadow pipe must be the process we launched.
        // Anything else means a pipe-name race — refuse instead of bridging.
        var clientPid = ShadowPipeSecurity.TryGetClientProcessId(hostPipe.SafePipeHandle);
        if (clientPid != hostPid)
        {
            logger.LogWarning(
                "shadow.session host pipe id={Id} connected by pid {ClientPid}, expected launched pid {Pid}; refusing",
                shadowSessionId, clientPid, hostPid);
            await DenyViewerAsync("spawn_failed");
            return false;
        }

        drainTask = Task.Run(DrainViewerToHostAsync);
        _ = Task.Run(PumpHostToViewerAsync);
        return true;
    }

    /// <summary>Mesh delivers viewer→daemon shadowing messages here.</summary>
    public void Enqueue(ShadowMessage message)
    {
        Interlocked.Exchange(ref lastViewerActivityTicks, Stopwatch.GetTimestamp());
        if (!inbound.TryEnqueue(message) && inbound.DroppedCount == 1)
            logger.LogWarning("shadow.session id={Id} viewer→host queue full; dropping", shadowSessionId);
    }

    public Task FeedFromViewerAsync(ShadowMessage message)
    {
        Enqueue(message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Drains the inbound queue to the host pipe. This is the viewer→host hot
    /// path: the host pump never shares this loop, so a slow viewer transport
    /// send cannot hold back the pipe feed.
    /// </summary>
    private async Task DrainViewerToHostAsync()
    {
        try
        {
            while (await inbound.DequeueAsync(cts.Token) is { } message)
            {
                // Stage-10 boundary instrumentation. Runs for every arriving
                // viewer message BEFORE the control-grant gate, so messages of a
                // control=false session are observable too. Non-blocking by
                // contract.
                try { ViewerMessageObserver?.Invoke(message); }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "shadow.session observer failed id={Id}", shadowSessionId);
                }

                // View-only sessions never feed viewer input into the desktop.
                if (!controlGranted)
                {
                    if (!ShadowViewOnlyPolicy.AllowedInViewOnly(message.Type)) continue;
                }

                if (hostPipe is { IsConnected: true })
                {
                    try
                    {
                        await pipeWriteGate.WaitAsync(cts.Token);
                        try
                        {
                            await ShadowPipeFraming.WriteAsync(
                                hostPipe, message.Type, ++pipeSequence, message.Body, cts.Token);
                        }
                        finally { pipeWriteGate.Release(); }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        logger.LogDebug(ex, "shadow.session feed-to-host failed id={Id}", shadowSessionId);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
    }

    /// <summary>
    /// Host → viewer pump. Rewrites host-local ids to mesh ids on handshake
    /// frames, then sends each allowed frame to the viewer via
    /// TrySendAppPayloadAsync.
    /// </summary>
    private async Task PumpHostToViewerAsync()
    {
        try
        {
            while (!cts.IsCancellationRequested && hostPipe is not null)
            {
                var read = await ShadowPipeFraming.ReadAsync(hostPipe, cts.Token);
                if (read is not { } message)
                    break; // host pipe EOF: host process ended (pipe teardown gives EOF, not an exception)

                var body = message.Body.ToArray();
                if (message.Type == ShadowMessageType.Accepted)
                    body = RewriteAccepted(body);
                else if (message.Type == ShadowMessageType.StartDenied)
                    body = RewriteDenied(body);

                // Stage-10 host→viewer boundary instrumentation: sees EVERY
                // host frame (StartDenied included) BEFORE the view-only gate and
                // the break below. Non-blocking by contract.
                try { HostMessageObserver?.Invoke(message); }
                catch { /* observer must never break the drain */ }

                // 'break' (not 'continue') bounds the StartDenied→HostEnded
                // double-terminal: after sending a denial there is nothing
                // more to show from this host.
                if (controlGranted || ShadowViewOnlyPolicy.HostMessageAllowedInViewOnly(message.Type))
                {
                    await SendToViewerAsync(message.Type, body);
                    if (message.Type == ShadowMessageType.StartDenied)
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "shadow.session host pump failed id={Id}", shadowSessionId);
        }
        finally
        {
            // Host gone without an explicit end frame: synthesize terminal Stop so
            // the viewer is not left on a dead surface.
            await SendToViewerAsync(ShadowMessageType.Stop,
                JsonSerializer.SerializeToUtf8Bytes(
                    new ShadowStop { ShadowSessionId = shadowSessionId, Reason = "host_ended" },
                    ShadowJsonContext.Default.ShadowStop));
            RaiseEnded();
        }
    }

    private byte[] RewriteAccepted(byte[] body)
    {
        var accepted = TryDeserialize(body, ShadowJsonContext.Default.ShadowStartAccepted)
                       ?? new ShadowStartAccepted();
        accepted.RequestId = requestId;
        accepted.ShadowSessionId = shadowSessionId;
        return JsonSerializer.SerializeToUtf8Bytes(accepted, ShadowJsonContext.Default.ShadowStartAccepted);
    }

    private byte[] RewriteDenied(byte[] body)
    {
        var denied = TryDeserialize(body, ShadowJsonContext.Default.ShadowStartDenied)
                     ?? new ShadowStartDenied { Reason = "consent_denied" };
        denied.RequestId = requestId;
        return JsonSerializer.SerializeToUtf8Bytes(denied, ShadowJsonContext.Default.ShadowStartDenied);
    }

    /// <summary>
    /// Replies StartDenied to the viewer and retires the session. Used when
    /// the host process could not be spawned at all — the host never gets a
    /// chance to write its own denial.
    /// </summary>
    private async Task DenyViewerAsync(string reason)
    {
        await SendToViewerAsync(ShadowMessageType.StartDenied,
            JsonSerializer.SerializeToUtf8Bytes(
                new ShadowStartDenied { RequestId = requestId, Reason = reason },
                ShadowJsonContext.Default.ShadowStartDenied));
        RaiseEnded();
    }

    private async Task SendToViewerAsync(ShadowMessageType type, byte[] body)
    {
        try
        {
            var framed = ShadowCodec.EncodeInBand(type, shadowSessionId, 0, body);
            await viewerNode.TrySendAppPayloadAsync(framed, cts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogDebug(ex, "shadow.session send-to-viewer failed id={Id}", shadowSessionId);
        }
    }

    /// <summary>
    /// Creates the per-session host pipe with the host-pipe security descriptor.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private NamedPipeServerStream CreateHostPipe()
    {
        var security = ShadowPipeSecurity.ForHostPipe();
        return NamedPipeServerStreamAcl.Create(
            ShadowProtocol.GetHostPipeName(shadowSessionId),
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0, 0,
            security);
    }

    private static T? TryDeserialize<T>(byte[] body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
    {
        try
        {
            return body.Length == 0 ? default : JsonSerializer.Deserialize(body, typeInfo);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private void RaiseEnded()
    {
        if (Interlocked.Exchange(ref ended, 1) != 0) return;
        Ended?.Invoke(shadowSessionId);
    }

    public async ValueTask DisposeAsync()
    {
        inbound.Complete();
        cts.Cancel();
        if (hostPipe is not null)
        {
            try { hostPipe.Dispose(); }
            catch { /* best effort */ }
        }
        if (drainTask is not null)
        {
            try { await drainTask.WaitAsync(TimeSpan.FromMilliseconds(200)); }
            catch { /* best effort */ }
        }
        cts.Dispose();
        pipeWriteGate.Dispose();
    }
}
