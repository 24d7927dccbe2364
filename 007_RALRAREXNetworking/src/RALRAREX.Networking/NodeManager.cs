/*
 * Owns this node's identity, its relay client, an optional UDP transport and the table of peers,
 * keyed by the hex of their relay key hash. Relay payloads and peer-gone events are routed to the
 * matching Node, and payloads from unknown senders are dropped. Outgoing node messages use the
 * peer's active direct endpoint when the filter allows it and fall back to the relay after a
 * socket error. ConnectAsync creates the UDP transport and a background loop, each once. The loop
 * ticks every second to retry handshakes and drive direct-path timers, and it reruns STUN every 30
 * ticks until DisposeAsync cancels it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RALRAREX.Networking.Internal;

namespace RALRAREX.Networking;

/// <summary>
/// The node's engine: its relay connection and its peers (<see cref="Node"/>), keyed by the relay key hash of
/// their public keys. Constructing it opens nothing; <see cref="ConnectAsync"/> does.
/// </summary>
public sealed class NodeManager : IAsyncDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Keys come from Convert.ToHexString, so every lookup (FindNode and the relay handlers) must
    /// encode hashes the same way.
    /// </summary>
    private readonly ConcurrentDictionary<string, Node> nodesByKeyHash = new(StringComparer.Ordinal);
    private readonly int localUdpPort;
    private readonly IReadOnlyList<IPEndPoint> announcedEndpoints;
    private readonly UdpTraversalOptions traversalOptions;
    /// <summary>
    /// Port on the relay's host that receives the first STUN request of each discovery round.
    /// </summary>
    private readonly int relayStunPort;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Swapped with Interlocked.Exchange and read with Volatile.Read, so readers see either the old
    /// client or the new one.
    /// </summary>
    private RelayClient relay;
    /// <summary>
    /// Null allows every endpoint.
    /// </summary>
    private Func<IPEndPoint, bool>? peerUdpEndpointFilter;
    /// <summary>
    /// Started by the first ConnectAsync; ends when lifetime is cancelled.
    /// </summary>
    private Task? ticker;
    /// <summary>
    /// Null until the first ConnectAsync; until then ActiveDirectEndpoint returns null and all
    /// traffic goes through the relay.
    /// </summary>
    private UdpTransport? udp;

    public NodeManager(
        string relayPrivateKeyPem,
        RelayEndpoint primaryRelay,
        int localUdpPort,
        IReadOnlyList<IPEndPoint> announcedEndpoints,
        int relayUdpEchoPort,
        UdpTraversalOptions traversalOptions)
    {
        PrivateKeyPem = relayPrivateKeyPem;
        LocalPublicKey = KeyUtils.ExportPublicKeyBytes(relayPrivateKeyPem);
        LocalKeyHash = KeyUtils.ComputeRelayKeyHash(LocalPublicKey);
        this.localUdpPort = localUdpPort;
        this.announcedEndpoints = announcedEndpoints;
        this.traversalOptions = traversalOptions;
        relayStunPort = relayUdpEchoPort;
        // The relay client is built here but connects only in ConnectAsync.
        relay = CreateRelay(primaryRelay);
    }

    internal string PrivateKeyPem { get; }

    /// <summary>This node's public key (SPKI DER), as peers know it.</summary>
    public byte[] LocalPublicKey { get; }

    internal byte[] LocalKeyHash { get; }

    public RelayClient RelayConnection => Volatile.Read(ref relay);

    public RelayEndpoint PrimaryRelayEndpoint => RelayConnection.Endpoint;

    /// <summary>
    /// Returns a copied array, so callers can iterate while peers are being added.
    /// </summary>
    public IEnumerable<Node> Nodes => nodesByKeyHash.Values.ToArray();

    /// <summary>Raised once for each new peer.</summary>
    public event Action<Node>? NodeAdded;

    /// <summary>Raised on the receive path for each AppChannel payload, with the sending peer.</summary>
    public event Action<Node, byte[]>? AppPayloadReceived;

    /// <summary>Connects to the primary relay. Safe to call again, also after a failure.</summary>
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(lifetime.IsCancellationRequested, this);
        if (udp is null)
        {
            // The constructor binds the socket and starts its receive loop. If binding throws, udp
            // stays null and the next call tries again.
            udp = new UdpTransport(this, localUdpPort, announcedEndpoints, traversalOptions);
            // Not awaited; discovery failures are logged inside DiscoverAsync.
            _ = udp.DiscoverAsync(PrimaryRelayEndpoint, relayStunPort);
        }

        // The ticker starts even when the relay connect below fails, so handshakes and direct
        // paths keep being driven.
        ticker ??= Task.Run(TickLoopAsync);
        await RelayConnection.ConnectAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Moves to another relay, make-before-break: false keeps the current one.</summary>
    public async Task<bool> SetPrimaryRelayAsync(RelayEndpoint endpoint, CancellationToken cancellationToken)
    {
        // The new client gets the same handlers, so payloads from either relay reach the peers
        // during the switch.
        var next = CreateRelay(endpoint);
        try
        {
            await next.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A cancellation caused by the caller's own token propagates. Any other failure,
            // including a cancellation raised inside the client, is logged, and the new client is
            // disposed.
            NetworkTrace.Warning($"Relay {endpoint.Host}:{endpoint.Port} unreachable, keeping the current relay: {ex.Message}");
            await next.DisposeAsync().ConfigureAwait(false);
            return false;
        }

        // The swap happens before the dispose, so senders move to the new client before the old
        // one closes.
        var previous = Interlocked.Exchange(ref relay, next);
        await previous.DisposeAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>Gets the peer with <paramref name="publicKey"/> (SPKI DER or PEM), creating it on first use.</summary>
    public Node GetOrCreateNode(byte[] publicKey)
    {
        var der = ToSpkiDer(publicKey);
        var hash = KeyUtils.ComputeRelayKeyHash(der);
        var added = false;
        // NodeAdded is raised after the node is stored, outside the dictionary call.
        var node = nodesByKeyHash.GetOrAdd(Convert.ToHexString(hash), _ =>
        {
            added = true;
            return new Node(this, der, hash);
        });
        if (added)
        {
            NodeAdded?.Invoke(node);
        }

        return node;
    }

    /// <summary>Endpoints the filter rejects are never used for a direct path (e.g. those only the tunnel reaches).</summary>
    public void SetPeerUdpEndpointFilter(Func<IPEndPoint, bool>? filter) => Volatile.Write(ref peerUdpEndpointFilter, filter);

    /// <summary>Whether <paramref name="address"/> (IPv4, most significant byte first) is the relay's or a peer's underlay address.</summary>
    public bool IsKnownUnderlayIpv4(uint address)
    {
        var text = new IPAddress(new[] { (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address }).ToString();
        return GetKnownUnderlayIpv4Addresses().Contains(text);
    }

    /// <summary>The IPv4 addresses this node reaches outside the tunnel: the relay's and the peers' direct endpoints.</summary>
    public IReadOnlyCollection<string> GetKnownUnderlayIpv4Addresses()
    {
        var addresses = new HashSet<string>(StringComparer.Ordinal);
        if (RelayConnection.RemoteAddress is { } relayAddress)
        {
            // An IPv4-mapped IPv6 address is turned into plain IPv4 so that its text matches IPv4
            // lookups.
            addresses.Add((relayAddress.IsIPv4MappedToIPv6 ? relayAddress.MapToIPv4() : relayAddress).ToString());
        }

        foreach (var node in Nodes)
        {
            if (node.UdpPath.ActiveEndpoint is { } endpoint)
            {
                addresses.Add(endpoint.Address.ToString());
            }
        }

        // Parsing the text back drops any IPv6 entries, since only InterNetwork addresses pass.
        return addresses.Where(a => IPAddress.Parse(a).AddressFamily == AddressFamily.InterNetwork).ToArray();
    }

    /// <summary>
    /// Each peer's entry reports its direct endpoint or the relay address, along with its handshake
    /// state, round trip and direct-path status.
    /// </summary>
    public NetworkTelemetrySnapshot GetTelemetrySnapshot()
    {
        var current = RelayConnection;
        var relayText = $"{current.Endpoint.Host}:{current.Endpoint.Port}";
        var peers = Nodes.Select(node =>
        {
            var direct = ActiveDirectEndpoint(node);
            var status = node.UdpPath.Status;
            return new NodeTelemetrySnapshot(
                RelayPeerKeys.ComputeFingerprint(node.NodePublicKey),
                node.State,
                direct is null ? "relay" : "p2p",
                direct?.ToString() ?? relayText,
                node.LastRoundTripMs,
                node.UptimeSeconds,
                node.IsHandshakeEstablished,
                node.UdpPath.Candidates.Count,
                1,
                NatMappingBehavior.Unknown.ToString(),
                relayText,
                status.ActiveEndpoint?.ToString() ?? string.Empty,
                status.LastRttMs);
        }).ToList();
        // Before ConnectAsync, the empty snapshot and the configured port are reported.
        var local = udp?.Local ?? LocalTraversalSnapshot.Empty;
        return new NetworkTelemetrySnapshot(
            RelayPeerKeys.ComputeFingerprint(LocalPublicKey),
            udp?.LocalPort ?? localUdpPort,
            current.IsConnected,
            relayText,
            current.FramesSent,
            current.FramesReceived,
            current.SendTimeouts,
            current.ConsecutiveConnectFailures,
            local.NatMappingBehavior.ToString(),
            local.Endpoints.Select(e => e.ToString()).ToList(),
            new ConnectivityCapabilitiesSnapshot(udp is null ? "disabled" : "enabled", "disabled", "disabled", "disabled"),
            peers.Count,
            peers);
    }

    /// <summary>
    /// A direct send counts as success once the datagram is handed to the socket. Only a
    /// SocketException falls back to the relay; other exceptions propagate.
    /// </summary>
    internal async Task<bool> SendNodeMessageAsync(Node node, byte[] message, CancellationToken cancellationToken)
    {
        if (ActiveDirectEndpoint(node) is { } endpoint)
        {
            try
            {
                // ActiveDirectEndpoint returns non-null only when udp exists, which makes the
                // null-forgiving access hold.
                await udp!.SendNodeMessageAsync(endpoint, message, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                NetworkTrace.Debug($"Direct send to {endpoint} failed ({ex.SocketErrorCode}); using the relay.");
            }
        }

        return await RelayConnection.SendAsync(node.NodePublicKey, message, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The peer's working direct endpoint, unless the filter now rejects it.</summary>
    internal IPEndPoint? ActiveDirectEndpoint(Node node) =>
        udp is not null && node.UdpPath.ActiveEndpoint is { } endpoint && AllowsPeerUdpEndpoint(endpoint) ? endpoint : null;

    internal bool AllowsPeerUdpEndpoint(IPEndPoint endpoint) => Volatile.Read(ref peerUdpEndpointFilter)?.Invoke(endpoint) ?? true;

    internal Node? FindNode(byte[] keyHash) => nodesByKeyHash.GetValueOrDefault(Convert.ToHexString(keyHash));

    internal void OnProbeNow(Node node, ProbeNowPayload probe) => udp?.OnProbeNow(node, probe);

    internal void RaiseAppPayload(Node node, byte[] payload) => AppPayloadReceived?.Invoke(node, payload);

    private RelayClient CreateRelay(RelayEndpoint endpoint)
    {
        // Every client, including later replacements, routes through the same two handlers.
        var client = new RelayClient(PrivateKeyPem, endpoint);
        client.PayloadReceived += OnRelayPayload;
        client.PeerGone += OnRelayPeerGone;
        return client;
    }

    private void OnRelayPayload(object? sender, RelayPayloadReceivedEventArgs e)
    {
        // Only peers whose key we already know (from the membership) are answered.
        if (nodesByKeyHash.TryGetValue(Convert.ToHexString(e.SenderKeyHash), out var node))
        {
            node.HandleNodeMessage(e.Payload);
        }
        else
        {
            // Only the first 8 bytes of the hash are logged.
            NetworkTrace.Debug($"Relay payload from unknown peer {Convert.ToHexString(e.SenderKeyHash, 0, 8)} dropped.");
        }
    }

    private void OnRelayPeerGone(object? sender, RelayPeerGoneEventArgs e)
    {
        if (nodesByKeyHash.TryGetValue(Convert.ToHexString(e.PeerKeyHash), out var node))
        {
            node.MarkGone(e.Reason);
        }
        else if (e.Reason == RelayPeerGoneReason.DuplicateEvicted && e.PeerKeyHash.AsSpan().SequenceEqual(LocalKeyHash))
        {
            // The relay evicted a session under this node's own key hash, which means another
            // connection logged in with the same key.
            NetworkTrace.Warning("Another login with this node's key took over the relay connection.");
        }
    }

    private async Task TickLoopAsync()
    {
        try
        {
            // The tick counter starts at 1 and each pass waits first, so STUN reruns about every
            // 30 seconds, on top of the run at ConnectAsync.
            for (var tick = 1; !lifetime.IsCancellationRequested; tick++)
            {
                await Task.Delay(TickInterval, lifetime.Token).ConfigureAwait(false);
                if (udp is not null && tick % 30 == 0)
                {
                    _ = udp.DiscoverAsync(PrimaryRelayEndpoint, relayStunPort);
                }

                foreach (var node in Nodes)
                {
                    node.RetryHandshake();
                    // Direct-path timers run only for established peers, because candidates are
                    // exchanged through the encrypted channel.
                    if (udp is not null && node.IsHandshakeEstablished)
                    {
                        udp.Tick(node, traversalOptions.Ice);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static byte[] ToSpkiDer(byte[] publicKey)
    {
        // A leading '-' marks PEM text. It is imported through ECDiffieHellman, so the PEM must
        // hold an EC key or the import throws.
        if (publicKey.Length > 0 && publicKey[0] == (byte)'-')
        {
            using var ec = System.Security.Cryptography.ECDiffieHellman.Create();
            ec.ImportFromPem(System.Text.Encoding.UTF8.GetString(publicKey));
            return ec.ExportSubjectPublicKeyInfo();
        }

        // Non-PEM input is taken as DER and copied, so later changes to the caller's array do not
        // reach the node.
        return publicKey.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (lifetime.IsCancellationRequested)
        {
            return;
        }

        // Cancelling lifetime ends the ticker's delay; after that, the UDP socket and then the
        // current relay client are disposed.
        lifetime.Cancel();
        udp?.Dispose();
        await RelayConnection.DisposeAsync().ConfigureAwait(false);
    }
}
