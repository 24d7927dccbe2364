using System.Net;
using System.Security.Cryptography;
using Melmera.Stubs.Relay;
using RALRAREX.Networking;
using Xunit;

namespace Melmera.Tests;

public sealed class NodeManagerRelayTests : IAsyncLifetime
{
    private RelayServer relay = null!;

    public Task InitializeAsync()
    {
        // Ports are given as 0; managers read the ports actually used from TcpEndpoint and
        // StunEndpoint.
        relay = RelayServer.Start(IPAddress.Loopback, 0, 0);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await relay.DisposeAsync();

    internal static string NewKeyPem() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256).ExportPkcs8PrivateKeyPem();

    /// <summary>A manager on the stand-in; its direct path may only use loopback, or nothing when <paramref name="direct"/> is false.</summary>
    internal static NodeManager NewManager(string pem, RelayServer server, bool direct = false)
    {
        var manager = new NodeManager(pem, new RelayEndpoint("127.0.0.1", server.TcpEndpoint.Port), 0, [], server.StunEndpoint.Port, new UdpTraversalOptions());
        // A peer UDP endpoint passes only when direct is true and its address is loopback, so with
        // direct false every direct endpoint is refused and traffic stays on the relay.
        manager.SetPeerUdpEndpointFilter(endpoint => direct && IPAddress.IsLoopback(endpoint.Address));
        return manager;
    }

    /// <summary>
    /// Caps each wait at 10 seconds so a lost message fails the test instead of hanging it.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task TwoNodesExchangePacketsAppPayloadsAndPingsOverTheRelay()
    {
        await using var a = NewManager(NewKeyPem(), relay);
        await using var b = NewManager(NewKeyPem(), relay);
        await a.ConnectAsync(CancellationToken.None);
        await b.ConnectAsync(CancellationToken.None);
        // Each side registers the other by public key before anything is sent.
        var bAtA = a.GetOrCreateNode(b.LocalPublicKey);
        var aAtB = b.GetOrCreateNode(a.LocalPublicKey);

        // TrySetResult keeps the first delivery only; later ones are ignored.
        var packetAtB = new TaskCompletionSource<byte[]>();
        var packetAtA = new TaskCompletionSource<byte[]>();
        aAtB.OnPacketReceived += p => packetAtB.TrySetResult(p);
        bAtA.OnPacketReceived += p => packetAtA.TrySetResult(p);
        var appAtB = new TaskCompletionSource<(Node, byte[])>();
        var appAtA = new TaskCompletionSource<(Node, byte[])>();
        b.AppPayloadReceived += (n, p) => appAtB.TrySetResult((n, p));
        a.AppPayloadReceived += (n, p) => appAtA.TrySetResult((n, p));

        Assert.True(await bAtA.SendPacketAsync(new byte[] { 0x45, 1, 2 }, CancellationToken.None));
        Assert.Equal(new byte[] { 0x45, 1, 2 }, await Within(packetAtB.Task));
        Assert.True(await aAtB.SendPacketAsync(new byte[] { 0x45, 3 }, CancellationToken.None));
        Assert.Equal(new byte[] { 0x45, 3 }, await Within(packetAtA.Task));

        Assert.True(await bAtA.TrySendAppPayloadAsync([7, 7], CancellationToken.None));
        var (sender, payload) = await Within(appAtB.Task);
        // The sender given to AppPayloadReceived is the very Node object B created for A.
        Assert.Same(aAtB, sender);
        Assert.Equal(new byte[] { 7, 7 }, payload);
        Assert.True(await aAtB.TrySendAppPayloadAsync([8], CancellationToken.None));
        Assert.Same(bAtA, (await Within(appAtA.Task)).Item1);

        var ping = await bAtA.PingAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.Equal("relay", ping.TransportKind);
        Assert.True((await aAtB.PingAsync(TimeSpan.FromSeconds(5), CancellationToken.None)).RoundTripTimeMilliseconds >= 0);
        Assert.True(a.GetTelemetrySnapshot().RelayConnected);
        Assert.Contains("127.0.0.1", a.GetKnownUnderlayIpv4Addresses());
    }

    [Fact]
    public async Task RelayErrorsReachTheNodes()
    {
        await using var a = NewManager(NewKeyPem(), relay);
        await using var b = NewManager(NewKeyPem(), relay);
        await a.ConnectAsync(CancellationToken.None);
        await b.ConnectAsync(CancellationToken.None);

        // Unknown peer: the relay answers PeerGone and the ping fails at once.
        var stranger = a.GetOrCreateNode(NewManager(NewKeyPem(), relay).LocalPublicKey);
        // The stranger's manager never connects, so the relay has no session for its key.
        var gone = await Assert.ThrowsAsync<InvalidOperationException>(() => stranger.PingAsync(TimeSpan.FromSeconds(5), CancellationToken.None));
        Assert.Contains("gone", gone.Message);

        // B holds a wrong key for A: A's handshake is never answered.
        b.GetOrCreateNode(NewManager(NewKeyPem(), relay).LocalPublicKey);
        // B has registered only another random key, never A's, so A's handshake gets no answer:
        // the ping times out after 2 seconds and stays unestablished.
        var bAtA = a.GetOrCreateNode(b.LocalPublicKey);
        await Assert.ThrowsAsync<TimeoutException>(() => bAtA.PingAsync(TimeSpan.FromSeconds(2), CancellationToken.None));
        Assert.False(bAtA.IsHandshakeEstablished);

        // A second login with A's key evicts the first, which stays down.
        var aPem = NewKeyPem();
        await using var first = NewManager(aPem, relay);
        await using var second = NewManager(aPem, relay);
        await first.ConnectAsync(CancellationToken.None);
        await second.ConnectAsync(CancellationToken.None);
        // Waits up to 5 seconds for the first manager to drop, then 1.5 seconds more to see that
        // it does not come back while the second stays connected.
        for (var i = 0; i < 50 && first.RelayConnection.IsConnected; i++)
        {
            await Task.Delay(100);
        }

        Assert.False(first.RelayConnection.IsConnected);
        await Task.Delay(1500);
        Assert.False(first.RelayConnection.IsConnected);
        Assert.True(second.RelayConnection.IsConnected);
    }
}
