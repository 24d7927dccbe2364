using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Channels;
using Melmera.Shadowing;
using Microsoft.Extensions.Logging;
using RALRAREX.Networking;

namespace Melmera.Daemon.Shadowing;

/// <summary>
/// The viewer side of one shadow session: the local view pipe (ShadowProtocol.GetViewPipeName) that the viewer
/// program connects to, bridged to the host member's Node. Pipe frames go out as in-band mesh frames of this session;
/// frames from the host are written to the pipe. A Stop either way, or the pipe closing, ends the session.
/// </summary>
internal sealed class ShadowViewerSession : IAsyncDisposable
{
    private static readonly TimeSpan StopDeliveryWait = TimeSpan.FromMilliseconds(500);

    private readonly ulong shadowSessionId;
    private readonly Node node;
    private readonly ILogger logger;
    private readonly string viewerSid;
    private readonly Channel<ShadowMessage> toPipe = Channel.CreateBounded<ShadowMessage>(new BoundedChannelOptions(1024) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly CancellationTokenSource cts = new();
    private NamedPipeServerStream? pipe;
    private Task? run;
    private int ended;

    public ShadowViewerSession(ulong shadowSessionId, Node node, ILogger logger, string viewerSid)
    {
        this.shadowSessionId = shadowSessionId;
        this.node = node;
        this.logger = logger;
        this.viewerSid = viewerSid;
    }

    public event Action<ulong>? Ended;

    public string ViewPipeName => ShadowProtocol.GetViewPipeName(shadowSessionId);

    public void Start()
    {
        pipe = OperatingSystem.IsWindows() && viewerSid.Length > 0
            ? NamedPipeServerStreamAcl.Create(ViewPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, ShadowPipeSecurity.ForViewerPipe(viewerSid))
            : new NamedPipeServerStream(ViewPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        run = Task.Run(RunAsync);
    }

    /// <summary>A frame from the host member, for the viewer program.</summary>
    public void Enqueue(ShadowMessage message)
    {
        toPipe.Writer.TryWrite(message);
        if (message.Type == ShadowMessageType.StopShadow)
        {
            toPipe.Writer.TryComplete();
        }
    }

    /// <summary>Like <see cref="Enqueue"/>, and waits (briefly) for the frame to reach the pipe.</summary>
    public async Task FeedFromTargetAsync(ShadowMessage message)
    {
        Enqueue(message);
        await Task.WhenAny(toPipe.Reader.Completion, Task.Delay(StopDeliveryWait));
    }

    private async Task RunAsync()
    {
        try
        {
            await pipe!.WaitForConnectionAsync(cts.Token);
            var toViewer = Task.Run(PumpToPipeAsync);
            await PumpFromPipeAsync();
            cts.Cancel();
            await toViewer;
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
            logger.LogDebug("shadow.viewer session={SessionId} ended: {Message}", shadowSessionId, ex.Message);
        }
        finally
        {
            End();
        }
    }

    private async Task PumpToPipeAsync()
    {
        uint sequence = 0;
        await foreach (var message in toPipe.Reader.ReadAllAsync(cts.Token))
        {
            await ShadowPipeFraming.WriteAsync(pipe!, message.Type, ++sequence, message.Body, cts.Token);
        }

        // The host stopped the session: the viewer program sees the Stop, then the pipe closes.
        cts.Cancel();
    }

    private async Task PumpFromPipeAsync()
    {
        while (await ShadowPipeFraming.ReadAsync(pipe!, cts.Token) is { } message)
        {
            await SendAsync(message.Type, message.Sequence, message.Body.ToArray());
            if (message.Type == ShadowMessageType.StopShadow)
            {
                return;
            }
        }

        // The viewer program closed its pipe: tell the host.
        await SendStopAsync("viewer_closed");
    }

    private Task<bool> SendAsync(ShadowMessageType type, uint sequence, byte[] body) =>
        node.TrySendAppPayloadAsync(ShadowCodec.EncodeInBand(type, shadowSessionId, sequence, body), CancellationToken.None);

    private Task<bool> SendStopAsync(string reason) =>
        SendAsync(ShadowMessageType.StopShadow, 0, JsonSerializer.SerializeToUtf8Bytes(new ShadowStop { ShadowSessionId = shadowSessionId, Reason = reason }, ShadowJsonContext.Default.ShadowStop));

    private void End()
    {
        if (Interlocked.Exchange(ref ended, 1) == 0)
        {
            Ended?.Invoke(shadowSessionId);
        }
    }

    /// <summary>Ends the session; the host member is told, so its bridge ends too.</summary>
    public async ValueTask DisposeAsync()
    {
        var first = Interlocked.CompareExchange(ref ended, 0, 0) == 0;
        if (first)
        {
            await SendStopAsync("viewer_stopped");
        }

        cts.Cancel();
        toPipe.Writer.TryComplete();
        if (run is not null)
        {
            await run.ContinueWith(_ => { }, CancellationToken.None);
        }

        pipe?.Dispose();
        cts.Dispose();
        End();
    }
}
