/*
 * Drives one IPv4 UDP socket shared by all peers. A background loop receives datagrams, telling
 * STUN answers (matched by transaction id to a pending server) apart from node datagrams that
 * carry the sender's key hash. STUN answers rebuild the local candidate snapshot. Tick runs each
 * second for established peers: without an active endpoint it sends our candidates through the
 * encrypted channel and probes the peer's, the first matching ack becomes the active endpoint, and
 * KeepAlives refresh it until it goes stale or the filter rejects it. NodePayload bodies go to the
 * Node just as relay messages do.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using RALRAREX.Networking.Internal;

namespace RALRAREX.Networking;

/// <summary>Direct-path state of one peer: its candidates, the endpoint that answered a probe, and its timers.</summary>
internal sealed class UdpPeerPath
{
    /// <summary>
    /// Replaced as a whole by OnProbeNow with the peer's latest list.
    /// </summary>
    public IReadOnlyList<IPEndPoint> Candidates = Array.Empty<IPEndPoint>();
    /// <summary>
    /// Set by the first matching ack. Tick clears it when it goes stale or is filtered, and Node
    /// clears it when the peer restarts its handshake.
    /// </summary>
    public IPEndPoint? ActiveEndpoint;
    public double LastRttMs;
    /// <summary>
    /// Zero means never; Since treats zero as infinitely long ago.
    /// </summary>
    public long LastSeenTicks;
    public long LastKeepAliveTicks;
    public long LastProbeNowTicks;
    /// <summary>
    /// Maps a transaction id to the probed endpoint and send time, for both probes and keepalives.
    /// Entries older than 10 s are pruned whenever a new one is added.
    /// </summary>
    public readonly ConcurrentDictionary<ulong, (IPEndPoint Endpoint, long SentTicks)> PendingProbes = new();

    public UdpPeerStatus Status => new(ActiveEndpoint is not null, ActiveEndpoint, LastRttMs);
}

/// <summary>
/// The node's UDP socket: STUN discovery of its own candidates, Probe/ProbeAck to find a working endpoint for each
/// peer, KeepAlive to hold it, and NodePayload datagrams carrying the same node messages as the relay path.
/// </summary>
internal sealed class UdpTransport : IDisposable
{
    private readonly NodeManager manager;
    private readonly UdpTraversalOptions options;
    private readonly IReadOnlyList<IPEndPoint> announcedEndpoints;
    private readonly Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    /// <summary>
    /// Keyed by hex transaction id; the first response removes the entry, so duplicate answers are
    /// ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPEndPoint> stunPending = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each STUN server to the mapped endpoint it reported. Two servers reporting the same
    /// mapping indicate endpoint-independent NAT.
    /// </summary>
    private readonly ConcurrentDictionary<IPEndPoint, IPEndPoint> reflexiveByServer = new();
    private readonly CancellationTokenSource stopping = new();

    public UdpTransport(NodeManager manager, int localPort, IReadOnlyList<IPEndPoint> announcedEndpoints, UdpTraversalOptions options)
    {
        this.manager = manager;
        this.options = options;
        this.announcedEndpoints = announcedEndpoints;
        socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
        // A local port of 0 lets the OS choose, so the actual port is read back from the socket.
        LocalPort = ((IPEndPoint)socket.LocalEndPoint!).Port;
        _ = Task.Run(ReceiveLoopAsync);
    }

    public int LocalPort { get; }

    public LocalTraversalSnapshot Local { get; private set; } = LocalTraversalSnapshot.Empty;

    /// <summary>Sends STUN binding requests to the relay's STUN port and the configured servers; answers update <see cref="Local"/>.</summary>
    public async Task DiscoverAsync(RelayEndpoint relay, int relayStunPort)
    {
        RefreshLocal();
        if (!options.Stun.Enabled)
        {
            return;
        }

        // The relay host comes first, then the configured servers. Each is resolved to IPv4, and
        // hosts without an address are skipped.
        var servers = new List<(string Host, int Port)> { (relay.Host, relayStunPort) };
        servers.AddRange(options.Stun.Servers.Select(server => (server.Host, server.Port)));
        foreach (var (host, port) in servers)
        {
            try
            {
                var address = (await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, stopping.Token).ConfigureAwait(false)).FirstOrDefault();
                if (address is null)
                {
                    continue;
                }

                var request = StunProtocol.BuildBindingRequest();
                StunProtocol.TryReadTransactionId(request, out var transactionId);
                var server = new IPEndPoint(address, port);
                // Registered before the send so that a fast answer finds it.
                stunPending[Convert.ToHexString(transactionId)] = server;
                await socket.SendToAsync(request, SocketFlags.None, server, stopping.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                NetworkTrace.Debug($"STUN to {host}:{port} failed: {ex.Message}");
            }
        }
    }

    /// <summary>Runs the direct-path timers of one peer; called once a second for peers with an established session.</summary>
    public void Tick(Node node, UdpIceOptions ice)
    {
        var path = node.UdpPath;
        if (path.ActiveEndpoint is { } active)
        {
            // Staleness counts from the last ack or payload from the endpoint. With no such
            // timestamp, Since returns MaxValue and the endpoint is dropped.
            if (!manager.AllowsPeerUdpEndpoint(active) || Since(path.LastSeenTicks) > ice.EndpointStaleAfterMilliseconds)
            {
                NetworkTrace.Info($"Direct path to {RelayPeerKeys.ComputeFingerprint(node.NodePublicKey)} at {active} lost; using the relay.");
                path.ActiveEndpoint = null;
            }
            else if (Since(path.LastKeepAliveTicks) >= ice.KeepAliveIntervalMilliseconds)
            {
                path.LastKeepAliveTicks = Stopwatch.GetTimestamp();
                SendControl(UdpDatagramType.KeepAlive, NewTransaction(path, active), active);
                // A keepalive tick skips probing; an active endpoint needs no candidates.
                return;
            }
        }

        // Also reached in the same tick that just dropped a stale endpoint, so reprobing starts at
        // once.
        if (path.ActiveEndpoint is null)
        {
            if (Since(path.LastProbeNowTicks) >= ice.CandidateReprobeIntervalMilliseconds)
            {
                SendProbeNow(node);
            }

            ProbeCandidates(node);
        }
    }

    /// <summary>The peer's candidates arrived through the encrypted channel: probe them, and answer with ours once.</summary>
    public void OnProbeNow(Node node, ProbeNowPayload probe)
    {
        var path = node.UdpPath;
        path.Candidates = probe.Candidates;
        // We answer with our own candidates only without a direct path and at most once a second,
        // so two peers do not bounce ProbeNow back and forth.
        if (path.ActiveEndpoint is null && Since(path.LastProbeNowTicks) >= 1000)
        {
            SendProbeNow(node);
        }

        ProbeCandidates(node);
    }

    public Task SendNodeMessageAsync(IPEndPoint endpoint, byte[] message, CancellationToken cancellationToken) =>
        socket.SendToAsync(UdpDatagramCodec.BuildNodePayload(manager.LocalKeyHash, message), SocketFlags.None, endpoint, cancellationToken).AsTask();

    private void SendProbeNow(Node node)
    {
        node.UdpPath.LastProbeNowTicks = Stopwatch.GetTimestamp();
        // At most 64 candidates, taken from Local, which is sorted by priority.
        var payload = new ProbeNowPayload(BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)), Local.Endpoints.Take(64).ToArray());
        _ = node.SendSecureAsync(SecureNodePayloadType.ProbeNow, ProbeNowCodec.Encode(payload), CancellationToken.None);
    }

    private void ProbeCandidates(Node node)
    {
        // Only IPv4 candidates are probed, matching the IPv4 socket, and the filter is applied.
        foreach (var candidate in node.UdpPath.Candidates.Where(c => c.AddressFamily == AddressFamily.InterNetwork && manager.AllowsPeerUdpEndpoint(c)))
        {
            SendControl(UdpDatagramType.Probe, NewTransaction(node.UdpPath, candidate), candidate);
        }
    }

    private static ulong NewTransaction(UdpPeerPath path, IPEndPoint endpoint)
    {
        var transactionId = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
        // Acks for pruned ids no longer match and are ignored.
        foreach (var stale in path.PendingProbes.Where(p => Since(p.Value.SentTicks) > 10_000).Select(p => p.Key).ToArray())
        {
            path.PendingProbes.TryRemove(stale, out _);
        }

        path.PendingProbes[transactionId] = (endpoint, Stopwatch.GetTimestamp());
        return transactionId;
    }

    private void SendControl(UdpDatagramType type, ulong transactionId, IPEndPoint to)
    {
        try
        {
            socket.SendTo(UdpDatagramCodec.BuildControl(type, transactionId, manager.LocalKeyHash), to);
        }
        catch (SocketException ex)
        {
            NetworkTrace.Debug($"UDP {type} to {to} failed: {ex.SocketErrorCode}");
        }
    }

    private async Task ReceiveLoopAsync()
    {
        // A 64 KiB buffer fits any UDP datagram. It is reused on every receive, so Handle must not
        // keep the span.
        var buffer = new byte[65_536];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!stopping.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, stopping.Token).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                continue; // ICMP port unreachable from a dead candidate
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                // Cancellation during Dispose ends the loop; other exceptions at that point end it
                // too.
                return;
            }

            try
            {
                Handle(buffer.AsSpan(0, received.ReceivedBytes), (IPEndPoint)received.RemoteEndPoint);
            }
            catch (Exception ex)
            {
                // Any handling failure is logged, and the loop keeps receiving.
                NetworkTrace.Warning($"UDP datagram from {received.RemoteEndPoint} dropped: {ex.Message}");
            }
        }
    }

    private void Handle(ReadOnlySpan<byte> datagram, IPEndPoint from)
    {
        // STUN is checked first, so a datagram read as STUN is never handled as a node datagram.
        // Unknown transaction ids are dropped.
        if (StunProtocol.TryReadTransactionId(datagram, out var stunTransaction))
        {
            if (stunPending.TryRemove(Convert.ToHexString(stunTransaction), out var server)
                && StunProtocol.TryParseBindingResponse(datagram, from, out var response))
            {
                reflexiveByServer[server] = response!.MappedEndpoint;
                RefreshLocal();
            }

            return;
        }

        if (!UdpDatagramCodec.TryParse(datagram, out var type, out var transactionId, out var senderHash, out var body)
            || manager.FindNode(senderHash) is not { } node)
        {
            return;
        }

        var path = node.UdpPath;
        switch (type)
        {
            // The ack echoes the transaction id. Sources the filter rejects get no answer.
            case UdpDatagramType.Probe or UdpDatagramType.KeepAlive when manager.AllowsPeerUdpEndpoint(from):
                SendControl(type == UdpDatagramType.Probe ? UdpDatagramType.ProbeAck : UdpDatagramType.KeepAliveAck, transactionId, from);
                break;
            // An ack counts only while its id is pending and only from the exact endpoint probed;
            // an ack for the same id from another address is discarded.
            case UdpDatagramType.ProbeAck or UdpDatagramType.KeepAliveAck
                when path.PendingProbes.TryRemove(transactionId, out var probe) && probe.Endpoint.Equals(from):
                path.LastRttMs = Stopwatch.GetElapsedTime(probe.SentTicks).TotalMilliseconds;
                path.LastSeenTicks = Stopwatch.GetTimestamp();
                // The first ack wins; later acks only refresh the round trip and last-seen time.
                if (path.ActiveEndpoint is null && manager.AllowsPeerUdpEndpoint(from))
                {
                    path.ActiveEndpoint = from;
                    // Resetting this makes the first keepalive wait a full interval after the path
                    // is set.
                    path.LastKeepAliveTicks = path.LastSeenTicks;
                    NetworkTrace.Info($"Direct path to {RelayPeerKeys.ComputeFingerprint(node.NodePublicKey)} at {from}.");
                }

                break;
            case UdpDatagramType.NodePayload:
                // Only payloads from the active endpoint refresh it, but payloads from other
                // addresses are still handled.
                if (from.Equals(path.ActiveEndpoint))
                {
                    path.LastSeenTicks = Stopwatch.GetTimestamp();
                }

                node.HandleNodeMessage(body);
                break;
        }
    }

    /// <summary>Own candidates: up interfaces' IPv4 addresses, the announced endpoints, and what STUN reported.</summary>
    private void RefreshLocal()
    {
        var candidates = new List<UdpCandidateInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
        {
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address))
                {
                    var endpoint = new IPEndPoint(unicast.Address, LocalPort);
                    candidates.Add(new UdpCandidateInfo(endpoint, TraversalModelHelpers.InferCandidateType(endpoint)));
                }
            }
        }

        candidates.AddRange(announcedEndpoints.Select(e => new UdpCandidateInfo(e, TraversalModelHelpers.InferCandidateType(e, operatorProvided: true))));
        var mapped = reflexiveByServer.Values.Distinct().ToArray();
        candidates.AddRange(mapped.Select(e => new UdpCandidateInfo(e, UdpCandidateType.ServerReflexiveV4)));
        // Example: two servers report the same mapping, so mapped has one entry and the result is
        // EndpointIndependent; different mappings give EndpointDependent; fewer than two answers
        // give Unknown.
        var nat = reflexiveByServer.Count < 2 ? NatMappingBehavior.Unknown
            : mapped.Length == 1 ? NatMappingBehavior.EndpointIndependent : NatMappingBehavior.EndpointDependent;
        Local = new LocalTraversalSnapshot(
            candidates.DistinctBy(c => c.Endpoint).OrderByDescending(c => TraversalModelHelpers.GetCandidatePriority(c.CandidateType)).ToArray(),
            nat);
    }

    /// <summary>
    /// Returns MaxValue for zero, so any "never happened" timestamp passes every interval check.
    /// </summary>
    private static double Since(long ticks) => ticks == 0 ? double.MaxValue : Stopwatch.GetElapsedTime(ticks).TotalMilliseconds;

    public void Dispose()
    {
        // Cancelling before closing the socket lets the receive loop see cancellation and exit.
        stopping.Cancel();
        socket.Dispose();
    }
}
