/*
 * Each successful ConnectAsync produces one connection. It opens the TCP socket, sends Hello,
 * signs the nonce from HelloAck and sends Auth, and waits for AuthAck. Only then does it publish
 * the stream and start a read loop and a ping loop that share a per-connection cancellation
 * source. All writes go through WriteFrameAsync, which serializes frames under writeLock and
 * bounds each write with a timeout. Drop is the single place where a connection ends: it acts only
 * for the stream it is handed that is still current, and then starts ReconnectLoopAsync unless the
 * client is disposed or was evicted.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RALRAREX.Networking.Internal;

namespace RALRAREX.Networking;

/// <summary>
/// One TCP connection to a relay (framing: <see cref="RelayProtocol"/>). Authenticates with the node's key,
/// sends node messages to peers addressed by public key, raises what the relay delivers, pings it for
/// liveness and latency, and reconnects until disposed.
/// </summary>
public sealed class RelayClient : IAsyncDisposable
{
    /// <summary>
    /// One linked token carries this limit over the TCP connect and the whole Hello/Auth exchange,
    /// not just the socket connect.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Covers both waiting for writeLock and the write itself; expiry counts as a send timeout and
    /// does not end the connection.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Checked only after each ping delay, so a silent relay is dropped between 20 and about 25
    /// seconds after its last frame.
    /// </summary>
    private static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(20);

    private readonly string privateKeyPem;
    /// <summary>
    /// Makes concurrent ConnectAsync callers, such as the reconnect loop and an outside caller,
    /// take turns; a later one finds IsConnected and returns without opening a second socket.
    /// </summary>
    private readonly SemaphoreSlim connectLock = new(1, 1);
    /// <summary>
    /// Keeps frames from SendAsync, pings and Pong replies from interleaving their bytes on the
    /// stream.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new(1, 1);
    /// <summary>
    /// Cancelled only in DisposeAsync; its cancelled state is what marks the client as disposed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private TcpClient? tcp;
    private NetworkStream? stream;
    /// <summary>
    /// Belongs to one connection and is linked to lifetime; Drop cancels it to stop that
    /// connection's read and ping loops.
    /// </summary>
    private CancellationTokenSource? connectionCts;
    private int connected;
    private int reconnecting;
    /// <summary>
    /// Set by a DuplicateEvicted PeerGone; it stops Drop from reconnecting, and a successful
    /// connect clears it.
    /// </summary>
    private bool evicted;
    private long lastFrameTicks;
    /// <summary>
    /// Set from a Restarting frame; ReconnectLoopAsync uses it once as its first delay and then
    /// zeroes it.
    /// </summary>
    private uint reconnectAfterMs;
    private long framesSent;
    private long framesReceived;
    private long sendTimeouts;
    private int consecutiveConnectFailures;

    public RelayClient(string privateKeyPem, RelayEndpoint endpoint)
    {
        this.privateKeyPem = privateKeyPem;
        Endpoint = endpoint;
    }

    public RelayEndpoint Endpoint { get; }

    public bool IsConnected => Volatile.Read(ref connected) != 0;

    public IPAddress? RemoteAddress { get; private set; }

    public long FramesSent => Interlocked.Read(ref framesSent);

    public long FramesReceived => Interlocked.Read(ref framesReceived);

    public long SendTimeouts => Interlocked.Read(ref sendTimeouts);

    public int ConsecutiveConnectFailures => Volatile.Read(ref consecutiveConnectFailures);

    /// <summary>Round trip of the last Ping/Pong with the relay; 0 before the first.</summary>
    public double LastRoundTripMs { get; private set; }

    public DateTime LastRoundTripAtUtc { get; private set; }

    public event EventHandler<RelayPayloadReceivedEventArgs>? PayloadReceived;

    public event EventHandler<RelayPeerGoneEventArgs>? PeerGone;

    /// <summary>Connects and authenticates; returns at once when already connected. Safe to call again after a failure.</summary>
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        await connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(lifetime.IsCancellationRequested, this);
            if (IsConnected)
            {
                return;
            }

            // Disables Nagle so small frames such as pings go out at once.
            var client = new TcpClient { NoDelay = true };
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
                timeout.CancelAfter(ConnectTimeout);
                await client.ConnectAsync(Endpoint.Host, Endpoint.Port, timeout.Token).ConfigureAwait(false);
                var s = client.GetStream();
                await s.WriteAsync(RelayProtocol.BuildFrame(RelayMessageType.Hello, default), timeout.Token).ConfigureAwait(false);
                var hello = await RelayProtocol.ReadFrameAsync(s, timeout.Token).ConfigureAwait(false);
                // A null frame (stream closed), another type, or a nonce of the wrong length all
                // fail the handshake.
                if (hello is not { Type: RelayMessageType.HelloAck } ack || ack.Payload.Length != RelayProtocol.AuthNonceBytes)
                {
                    throw new IOException("Relay did not answer Hello.");
                }

                // Proves ownership of the key by signing the relay's nonce.
                var auth = RelayProtocol.BuildAuth(
                    KeyUtils.ExportPublicKeyBytesForRelay(privateKeyPem),
                    KeyUtils.SignRelayNonce(privateKeyPem, ack.Payload));
                await s.WriteAsync(RelayProtocol.BuildFrame(RelayMessageType.Auth, auth), timeout.Token).ConfigureAwait(false);
                var answer = await RelayProtocol.ReadFrameAsync(s, timeout.Token).ConfigureAwait(false);
                if (answer is not { Type: RelayMessageType.AuthAck })
                {
                    var reason = answer is { Type: RelayMessageType.Error } error ? System.Text.Encoding.UTF8.GetString(error.Payload) : "no AuthAck";
                    throw new IOException($"Relay refused authentication: {reason}");
                }

                // Every field is set before connected becomes 1, so a writer that sees IsConnected
                // finds this connection's stream.
                RemoteAddress = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
                evicted = false;
                tcp = client;
                stream = s;
                connectionCts?.Dispose(); // the previous connection's, cancelled when it dropped
                connectionCts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // Without this, the idle check could compare against the previous connection's
                // last frame and drop the new one at once.
                Interlocked.Exchange(ref lastFrameTicks, Stopwatch.GetTimestamp());
                Volatile.Write(ref consecutiveConnectFailures, 0);
                Volatile.Write(ref connected, 1);
                NetworkTrace.Info($"Relay connected: {Endpoint.Host}:{Endpoint.Port}");
                // Each loop is handed this connection's client and stream, so a late Drop from an
                // old loop fails the stream comparison and leaves a newer connection alone.
                _ = Task.Run(() => ReadLoopAsync(client, s, connectionCts.Token));
                _ = Task.Run(() => PingLoopAsync(connectionCts.Token));
            }
            catch
            {
                // A failure leaves the previous fields untouched, disposes only the new socket,
                // and counts toward ConsecutiveConnectFailures.
                client.Dispose();
                Interlocked.Increment(ref consecutiveConnectFailures);
                throw;
            }
        }
        finally
        {
            connectLock.Release();
        }
    }

    /// <summary>Sends a node message to the peer with <paramref name="peerPublicKey"/>; false when not connected or timed out.</summary>
    public async Task<bool> SendAsync(byte[] peerPublicKey, byte[] message, CancellationToken cancellationToken)
    {
        var frame = RelayProtocol.BuildFrame(RelayMessageType.Relay, RelayProtocol.BuildRelayEnvelope(peerPublicKey, message));
        return await WriteFrameAsync(frame, cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> WriteFrameAsync(byte[] frame, CancellationToken cancellationToken)
    {
        // Taken once so that the same stream instance is written and, on failure, passed to Drop
        // even if the field changes meanwhile.
        var s = stream;
        if (!IsConnected || s is null)
        {
            return false;
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        timeout.CancelAfter(SendTimeout);
        try
        {
            await writeLock.WaitAsync(timeout.Token).ConfigureAwait(false);
            try
            {
                await s.WriteAsync(frame, timeout.Token).ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }

            Interlocked.Increment(ref framesSent);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !lifetime.IsCancellationRequested)
        {
            // A cancellation from neither the caller nor disposal can only come from SendTimeout;
            // the frame is lost but the connection is kept.
            Interlocked.Increment(ref sendTimeouts);
            return false;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // IO errors, a disposed stream, and a cancellation from the caller or from disposal
            // all end this connection through Drop.
            Drop(s, ex.Message);
            return false;
        }
    }

    private async Task ReadLoopAsync(TcpClient client, NetworkStream s, CancellationToken cancellationToken)
    {
        // Kept as the reason when ReadFrameAsync returns null, which ends the loop.
        var reason = "closed by relay";
        try
        {
            while (await RelayProtocol.ReadFrameAsync(s, cancellationToken).ConfigureAwait(false) is { } frame)
            {
                Interlocked.Increment(ref framesReceived);
                // Any frame, not only Pong, counts as liveness for the ping loop.
                Interlocked.Exchange(ref lastFrameTicks, Stopwatch.GetTimestamp());
                if (frame.Type == RelayMessageType.Quit)
                {
                    // Quit leads into the same Drop as a lost stream, so reconnecting follows
                    // unless the client is disposed or evicted.
                    break;
                }

                HandleFrame(frame);
            }
        }
        catch (Exception ex)
        {
            // This includes the cancellation raised by Drop itself; in that case the Drop below
            // finds the stream already cleared and returns.
            reason = ex.Message;
        }

        Drop(s, reason);
        client.Dispose();
    }

    private void HandleFrame(RelayFrame frame)
    {
        switch (frame.Type)
        {
            // A payload that fails to parse falls through the when clause, and the frame is
            // ignored.
            case RelayMessageType.RelayFrom when RelayProtocol.TryParseRelayEnvelope(frame.Payload, out var sender, out var message):
                PayloadReceived?.Invoke(this, new RelayPayloadReceivedEventArgs { SenderKeyHash = sender, Payload = message, RelayEndpoint = Endpoint });
                break;
            case RelayMessageType.PeerGone when RelayProtocol.TryParsePeerGone(frame.Payload, out var keyHash, out var goneReason):
                // Only the connection that another login with the same key replaced hears DuplicateEvicted: it stays down.
                evicted |= goneReason == RelayPeerGoneReason.DuplicateEvicted;
                PeerGone?.Invoke(this, new RelayPeerGoneEventArgs { PeerKeyHash = keyHash, Reason = goneReason, RelayEndpoint = Endpoint });
                break;
            case RelayMessageType.Restarting when RelayProtocol.TryParseRestarting(frame.Payload, out var after, out _):
                // Applies only to the next ReconnectLoopAsync, which reads the value and then
                // resets it.
                reconnectAfterMs = after;
                break;
            case RelayMessageType.Ping:
                // Echoes the payload; the write is not awaited so the read loop never blocks on
                // writeLock.
                _ = WriteFrameAsync(RelayProtocol.BuildFrame(RelayMessageType.Pong, frame.Payload), CancellationToken.None);
                break;
            case RelayMessageType.Pong when frame.Payload.Length == 8:
                // The payload is the Stopwatch timestamp written by PingLoopAsync. For example, a
                // ping stamped at tick T whose Pong arrives 40 ms later gives LastRoundTripMs 40.
                var sentAt = BinaryPrimitives.ReadInt64BigEndian(frame.Payload);
                LastRoundTripMs = Stopwatch.GetElapsedTime(sentAt).TotalMilliseconds;
                LastRoundTripAtUtc = DateTime.UtcNow;
                break;
            case RelayMessageType.Error:
                NetworkTrace.Warning($"Relay {Endpoint.Host}:{Endpoint.Port} error: {System.Text.Encoding.UTF8.GetString(frame.Payload)}");
                break;
        }
    }

    private async Task PingLoopAsync(CancellationToken cancellationToken)
    {
        var payload = new byte[8];
        while (!cancellationToken.IsCancellationRequested && IsConnected)
        {
            BinaryPrimitives.WriteInt64BigEndian(payload, Stopwatch.GetTimestamp());
            // The result is ignored: a failed write has already called Drop, which clears
            // IsConnected and ends this loop.
            await WriteFrameAsync(RelayProtocol.BuildFrame(RelayMessageType.Ping, payload), cancellationToken).ConfigureAwait(false);
            try
            {
                await Task.Delay(PingInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (Stopwatch.GetElapsedTime(Interlocked.Read(ref lastFrameTicks)) > IdleLimit && stream is { } s)
            {
                Drop(s, "relay silent");
            }
        }
    }

    /// <summary>Marks the connection lost (once per stream) and starts reconnecting unless disposed.</summary>
    private void Drop(NetworkStream s, string reason)
    {
        // Only the first caller for a given stream gets past this check. Later callers, for
        // example the read loop after the ping loop has already dropped, return here, so each
        // connection starts at most one reconnect.
        if (!ReferenceEquals(Interlocked.CompareExchange(ref stream, null, s), s))
        {
            return;
        }

        Volatile.Write(ref connected, 0);
        connectionCts?.Cancel();
        s.Dispose();
        // After disposal or eviction the client stays disconnected.
        if (lifetime.IsCancellationRequested || evicted)
        {
            return;
        }

        NetworkTrace.Warning($"Relay connection to {Endpoint.Host}:{Endpoint.Port} lost: {reason}");
        _ = Task.Run(ReconnectLoopAsync);
    }

    private async Task ReconnectLoopAsync()
    {
        // Only one reconnect loop runs at a time; a second Drop during backoff adds nothing.
        if (Interlocked.Exchange(ref reconnecting, 1) != 0)
        {
            return;
        }

        try
        {
            // Delays are at least 500 ms, or the relay's Restarting hint when that is larger. Each
            // failure doubles the delay up to a 10-second cap: 500, 1000, 2000, 4000, 8000, 10000.
            var delayMs = (int)Math.Max(reconnectAfterMs, 500);
            reconnectAfterMs = 0;
            // Also ends when some other ConnectAsync caller has already reconnected.
            while (!lifetime.IsCancellationRequested && !IsConnected)
            {
                await Task.Delay(delayMs, lifetime.Token).ConfigureAwait(false);
                try
                {
                    await ConnectAsync(lifetime.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !lifetime.IsCancellationRequested)
                {
                    NetworkTrace.Debug($"Relay reconnect to {Endpoint.Host}:{Endpoint.Port} failed: {ex.Message}");
                    delayMs = Math.Min(delayMs * 2, 10_000);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            Volatile.Write(ref reconnecting, 0);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose does nothing.
        if (lifetime.IsCancellationRequested)
        {
            return;
        }

        if (IsConnected)
        {
            // Quit is sent before lifetime is cancelled, because a cancelled lifetime would cancel
            // this write.
            await WriteFrameAsync(RelayProtocol.BuildFrame(RelayMessageType.Quit, default), CancellationToken.None).ConfigureAwait(false);
        }

        // Cancelled first, so the Drop that follows does not start a reconnect.
        lifetime.Cancel();
        if (stream is { } s)
        {
            Drop(s, "disposed");
        }

        tcp?.Dispose();
    }
}
