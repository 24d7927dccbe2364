/*
 * Keeps one peer's Noise IK session and carries its traffic. Outgoing payloads are encoded and
 * then either encrypted at once under an established session or held in a bounded queue while
 * NextHandshakeLocked creates an initiator session and paces its first message. The manager's
 * once-a-second timer calls RetryHandshake until the peer answers or the give-up limit passes.
 * Incoming messages from the relay or the UDP path enter through HandleNodeMessage, which
 * completes the handshake in either role and flushes the queue, or decrypts and dispatches by
 * payload type. One lock guards session, queue and handshake timing, and every send to the manager
 * happens after that lock is released.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using RALRAREX.Networking.Internal;
using RALRAREX.Networking.Security;

namespace RALRAREX.Networking;

/// <summary>
/// A peer, known by its static public key. Runs the Noise handshake with it over the relay (or the direct UDP
/// path), then carries encrypted <see cref="SecureNodePayloadType"/> messages: IP packets, pings, probes and
/// application payloads. Messages sent before the handshake completes wait for it.
/// </summary>
public sealed class Node
{
    /// <summary>
    /// At the cap the oldest queued plaintext is dropped to make room, so the 257th message sent
    /// before the handshake evicts the first.
    /// </summary>
    private const int MaxQueuedBeforeHandshake = 256;
    /// <summary>
    /// Minimum spacing between two initiator messages, whether they are triggered by sends or by
    /// the retry timer.
    /// </summary>
    private static readonly TimeSpan HandshakeRetry = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Measured from the creation of the initiator session, not from the last resend; past it,
    /// RetryHandshake drops both the session and the queue.
    /// </summary>
    private static readonly TimeSpan HandshakeGiveUp = TimeSpan.FromSeconds(15);

    private readonly NodeManager manager;
    private readonly object sync = new();
    /// <summary>
    /// Holds encoded plaintexts rather than wire messages, because they can only be encrypted once
    /// a session is established, at flush time.
    /// </summary>
    private readonly Queue<byte[]> queued = new();
    /// <summary>
    /// Keyed by ping id. PingAsync adds and removes entries, a PingResponse completes them, and
    /// MarkGone fails them.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, TaskCompletionSource> pendingPings = new();
    private readonly long createdTicks = Stopwatch.GetTimestamp();
    /// <summary>
    /// Null means idle. NextHandshakeLocked sets an initiator and OnHandshakeInit sets a responder;
    /// a session is disposed when it is replaced or given up.
    /// </summary>
    private NoiseIkSession? session;
    /// <summary>
    /// Set when an initiator session is created; this is the start of the give-up window.
    /// </summary>
    private long handshakeStartedTicks;
    /// <summary>
    /// Timestamp of the last NoiseHandshakeInit built. Zero lets the first one through without
    /// waiting.
    /// </summary>
    private long handshakeSentTicks;
    /// <summary>
    /// Set by MarkGone and cleared by any later send; it only affects the State text.
    /// </summary>
    private bool gone;

    internal Node(NodeManager manager, byte[] publicKey, byte[] keyHash)
    {
        this.manager = manager;
        NodePublicKey = publicKey;
        KeyHash = keyHash;
    }

    /// <summary>The peer's static public key (SPKI DER).</summary>
    public byte[] NodePublicKey { get; }

    /// <summary>
    /// Compared byte by byte with the local hash to break ties between simultaneous handshakes, and
    /// used hex-encoded as the manager's dictionary key.
    /// </summary>
    internal byte[] KeyHash { get; }

    internal UdpPeerPath UdpPath { get; } = new();

    /// <summary>Decrypted IP packets from the peer.</summary>
    public event Action<byte[]>? OnPacketReceived;

    public bool IsHandshakeEstablished
    {
        get
        {
            lock (sync)
            {
                // The lock is needed because the receive and timer threads replace the session.
                return session?.IsEstablished == true;
            }
        }
    }

    /// <summary>"p2p" while a direct UDP path carries the peer's traffic, else "relay".</summary>
    public string Transport => manager.ActiveDirectEndpoint(this) is null ? "relay" : "p2p";

    /// <summary>Round trip of the last answered ping; 0 before the first.</summary>
    public double LastRoundTripMs { get; private set; }

    internal double UptimeSeconds => Stopwatch.GetElapsedTime(createdTicks).TotalSeconds;

    internal string State
    {
        get
        {
            lock (sync)
            {
                // Gone takes precedence, so a peer the relay reported gone shows "gone" even with
                // an established session.
                return gone ? "gone" : session?.IsEstablished == true ? "connected" : session is null ? "idle" : "handshaking";
            }
        }
    }

    /// <summary>Sends an IP packet to the peer; false when there is no route to it.</summary>
    public Task<bool> SendPacketAsync(ReadOnlyMemory<byte> packet, CancellationToken cancellationToken) =>
        SendSecureAsync(SecureNodePayloadType.Data, packet.Span, cancellationToken);

    /// <summary>Sends an application payload, raised at the peer by <see cref="NodeManager.AppPayloadReceived"/>.</summary>
    public Task<bool> TrySendAppPayloadAsync(byte[] payload, CancellationToken cancellationToken) =>
        SendSecureAsync(SecureNodePayloadType.AppChannel, payload, cancellationToken);

    /// <summary>Pings the peer through the encrypted channel. Throws <see cref="TimeoutException"/> without an answer.</summary>
    public async Task<NodePingResult> PingAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A random 64-bit id is written into the first 8 bytes of a 16-byte body; the rest stays
        // zero. The peer echoes the body, and OnEncrypted reads those 8 bytes back to find this
        // entry.
        var id = BinaryPrimitives.ReadUInt64BigEndian(RandomNumberGenerator.GetBytes(8));
        var body = new byte[16];
        BinaryPrimitives.WriteUInt64BigEndian(body, id);
        var answered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the send so that an early answer finds its entry.
        pendingPings[id] = answered;
        try
        {
            // Captured before sending, so the result names the path that was active when the ping
            // left, even if it changes before the answer.
            var direct = manager.ActiveDirectEndpoint(this);
            var started = Stopwatch.GetTimestamp();
            // Without a session the request is only queued, so the measured round trip then
            // includes the handshake.
            if (!await SendSecureAsync(SecureNodePayloadType.PingRequest, body, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("No route to the peer.");
            }

            // Throws TimeoutException after the timeout, OperationCanceledException on
            // cancellation, and the InvalidOperationException that MarkGone sets.
            await answered.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            LastRoundTripMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            return direct is not null
                ? new NodePingResult("p2p", direct.ToString(), LastRoundTripMs)
                : new NodePingResult("relay", $"{manager.PrimaryRelayEndpoint.Host}:{manager.PrimaryRelayEndpoint.Port}", LastRoundTripMs);
        }
        finally
        {
            pendingPings.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Encrypts and sends under an established session, or queues the message and possibly starts
    /// or repeats the handshake. When nothing is sent now, it returns the relay's connection state.
    /// </summary>
    internal Task<bool> SendSecureAsync(SecureNodePayloadType type, ReadOnlySpan<byte> body, CancellationToken cancellationToken)
    {
        var plaintext = SecureNodePayloadCodec.Encode(type, body);
        byte[]? wire = null;
        byte[]? handshake = null;
        lock (sync)
        {
            // Any send clears the gone mark, so State leaves "gone" as soon as traffic resumes.
            gone = false;
            if (session is { IsEstablished: true } established)
            {
                // Encrypting inside the lock keeps concurrent senders from using the session at
                // the same time.
                wire = RelayProtocol.BuildNodeMessage(NodeMessageType.EncryptedPacket, established.Encrypt(plaintext));
            }
            else
            {
                if (queued.Count >= MaxQueuedBeforeHandshake)
                {
                    queued.Dequeue();
                }

                queued.Enqueue(plaintext);
                // Null here, when a responder session is pending or the last init went out less
                // than a second ago, leaves the message waiting for a later handshake step.
                handshake = NextHandshakeLocked();
            }
        }

        var message = wire ?? handshake;
        return message is null
            ? Task.FromResult(manager.RelayConnection.IsConnected)
            : manager.SendNodeMessageAsync(this, message, cancellationToken);
    }

    /// <summary>Starts the handshake unless a session exists: the peer may still hold one with this node's previous run.</summary>
    public void StartHandshake()
    {
        byte[]? handshake;
        lock (sync)
        {
            // An existing session of either role is left alone; only an idle node starts a
            // handshake.
            handshake = session is null ? NextHandshakeLocked() : null;
        }

        if (handshake is not null)
        {
            _ = manager.SendNodeMessageAsync(this, handshake, CancellationToken.None);
        }
    }

    /// <summary>Resends the first handshake message until it is answered or given up; called on the manager's timer.</summary>
    internal void RetryHandshake()
    {
        byte[]? handshake;
        lock (sync)
        {
            // Only an unfinished initiator session is retried; no session, a responder session or
            // an established one all return.
            if (session is not { Role: NoiseRole.Initiator, IsEstablished: false })
            {
                return;
            }

            if (Stopwatch.GetElapsedTime(handshakeStartedTicks) > HandshakeGiveUp)
            {
                NetworkTrace.Warning($"Handshake with {RelayPeerKeys.ComputeFingerprint(NodePublicKey)} gave up; {queued.Count} messages dropped.");
                queued.Clear();
                session.Dispose();
                session = null; // the peer's own handshake is answered from now on
                return;
            }

            // Because of the one-second spacing and the one-second timer, a resend goes out
            // roughly every one or two ticks.
            handshake = NextHandshakeLocked();
        }

        if (handshake is not null)
        {
            _ = manager.SendNodeMessageAsync(this, handshake, CancellationToken.None);
        }
    }

    /// <summary>
    /// Must be called with sync held. Creates an initiator session only when there is none, and
    /// builds a new message 1 from the existing unfinished initiator otherwise. Returns null while
    /// a responder session exists or within the retry spacing.
    /// </summary>
    private byte[]? NextHandshakeLocked()
    {
        if (session is null || session.Role != NoiseRole.Initiator)
        {
            if (session is not null)
            {
                return null; // a responder session is waiting for the peer's handshake to finish
            }

            session = new NoiseIkSession(manager.PrivateKeyPem, NodePublicKey, NoiseRole.Initiator);
            handshakeStartedTicks = Stopwatch.GetTimestamp();
        }

        // For example, with the last init 400 ms ago this returns null, and the caller sends
        // nothing.
        if (handshakeSentTicks != 0 && Stopwatch.GetElapsedTime(handshakeSentTicks) < HandshakeRetry)
        {
            return null;
        }

        handshakeSentTicks = Stopwatch.GetTimestamp();
        return RelayProtocol.BuildNodeMessage(NodeMessageType.NoiseHandshakeInit, session.CreateInitiatorMessage1());
    }

    /// <summary>Handles a node message from the peer, received over the relay or the direct path.</summary>
    internal void HandleNodeMessage(byte[] message)
    {
        // Messages that fail to parse are dropped without a trace.
        if (!RelayProtocol.TryParseNodeMessage(message, out var type, out byte[] body))
        {
            return;
        }

        try
        {
            switch (type)
            {
                case NodeMessageType.NoiseHandshakeInit:
                    OnHandshakeInit(body);
                    break;
                case NodeMessageType.NoiseHandshakeResponse:
                    OnHandshakeResponse(body);
                    break;
                case NodeMessageType.EncryptedPacket:
                    OnEncrypted(body);
                    break;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or CryptographicException)
        {
            // Only these two exception types are absorbed here; any other exception reaches the
            // caller of HandleNodeMessage.
            NetworkTrace.Debug($"Node message {type} from {RelayPeerKeys.ComputeFingerprint(NodePublicKey)} dropped: {ex.Message}");
        }
    }

    private void OnHandshakeInit(byte[] body)
    {
        byte[] response;
        lock (sync)
        {
            // Both sides started at once: the side with the smaller key hash stays initiator.
            if (session is { Role: NoiseRole.Initiator, IsEstablished: false } && manager.LocalKeyHash.AsSpan().SequenceCompareTo(KeyHash) < 0)
            {
                // Example: with a local hash starting 0x01 and the peer's starting 0x02, the
                // peer's init is ignored here. The peer runs the same comparison, finds its hash
                // larger, turns responder and answers ours.
                return;
            }

            // A new handshake over an established session: the peer restarted, and its old direct path went with it.
            if (session is { IsEstablished: true })
            {
                // With the endpoint cleared, traffic goes over the relay until Tick finds a new
                // direct path.
                UdpPath.ActiveEndpoint = null;
            }

            // An unfinished initiator that lost the tie-break, or an established session, is
            // replaced by a fresh responder. An existing responder is reused, so a repeated init
            // goes to the same session.
            if (session is not { Role: NoiseRole.Responder })
            {
                session?.Dispose();
                session = new NoiseIkSession(manager.PrivateKeyPem, NodePublicKey, NoiseRole.Responder);
            }

            // A malformed message 1 throws inside the lock, no response is built, and
            // HandleNodeMessage logs and drops it.
            response = RelayProtocol.BuildNodeMessage(NodeMessageType.NoiseHandshakeResponse, session.ProcessInitiatorMessage1(body));
        }

        _ = manager.SendNodeMessageAsync(this, response, CancellationToken.None);
        // FlushQueued sends nothing unless processing message 1 left the responder session
        // established.
        FlushQueued();
    }

    private void OnHandshakeResponse(byte[] body)
    {
        lock (sync)
        {
            // Responses that arrive without a pending initiator, including duplicates after
            // establishment, are ignored.
            if (session is not { Role: NoiseRole.Initiator, IsEstablished: false })
            {
                return;
            }

            session.ProcessResponderMessage2(body);
        }

        NetworkTrace.Debug($"Handshake with {RelayPeerKeys.ComputeFingerprint(NodePublicKey)} established.");
        FlushQueued();
    }

    private void FlushQueued()
    {
        // Wire messages are built under the lock and sent after it, so the lock is never held
        // across the manager's asynchronous send.
        List<byte[]> wires = new();
        lock (sync)
        {
            if (session is not { IsEstablished: true } established)
            {
                return;
            }

            while (queued.TryDequeue(out var plaintext))
            {
                wires.Add(RelayProtocol.BuildNodeMessage(NodeMessageType.EncryptedPacket, established.Encrypt(plaintext)));
            }
        }

        foreach (var wire in wires)
        {
            _ = manager.SendNodeMessageAsync(this, wire, CancellationToken.None);
        }
    }

    private void OnEncrypted(byte[] body)
    {
        byte[] plaintext;
        lock (sync)
        {
            if (session is null || !session.TryDecrypt(body, out plaintext, out var failure))
            {
                NetworkTrace.Debug($"Encrypted message from {RelayPeerKeys.ComputeFingerprint(NodePublicKey)} dropped ({(session is null ? "no session" : "decrypt failed")}).");
                return;
            }
        }

        if (!SecureNodePayloadCodec.TryDecode(plaintext, out var type, out var payload))
        {
            return;
        }

        switch (type)
        {
            case SecureNodePayloadType.Data:
                // The payload is copied into a new array for the event handlers.
                OnPacketReceived?.Invoke(payload.ToArray());
                break;
            case SecureNodePayloadType.PingRequest:
                // The request body is echoed unchanged, so the sender finds its ping id in the
                // first 8 bytes.
                _ = SendSecureAsync(SecureNodePayloadType.PingResponse, payload, CancellationToken.None);
                break;
            // Responses shorter than 8 bytes, and ids no longer pending (for example a ping that
            // already timed out), are ignored.
            case SecureNodePayloadType.PingResponse when payload.Length >= 8:
                if (pendingPings.TryGetValue(BinaryPrimitives.ReadUInt64BigEndian(payload), out var pending))
                {
                    pending.TrySetResult();
                }

                break;
            // A ProbeNow body that does not decode is ignored.
            case SecureNodePayloadType.ProbeNow when ProbeNowCodec.TryDecode(payload, out var probe):
                manager.OnProbeNow(this, probe);
                break;
            case SecureNodePayloadType.AppChannel:
                manager.RaiseAppPayload(this, payload.ToArray());
                break;
        }
    }

    /// <summary>The relay reports the peer gone: pending pings fail at once.</summary>
    internal void MarkGone(RelayPeerGoneReason reason)
    {
        lock (sync)
        {
            gone = true;
            // The session is kept; only messages still waiting for a handshake are dropped.
            queued.Clear();
        }

        // Runs outside the lock. TrySetException does nothing for pings that have already
        // completed.
        foreach (var pending in pendingPings.Values)
        {
            pending.TrySetException(new InvalidOperationException($"Peer is gone ({reason})."));
        }
    }
}
