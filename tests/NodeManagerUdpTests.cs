using System.Net;
using Melmera.Stubs.Relay;
using RALRAREX.Networking;
using Xunit;

namespace Melmera.Tests;

public class NodeManagerUdpTests
{
    [Fact]
    public async Task NodesMoveToTheDirectPathAndFallBackToTheRelayWhenItIsCut()
    {
        await using var relay = RelayServer.Start(IPAddress.Loopback, 0, 0);
        await using var a = NodeManagerRelayTests.NewManager(NodeManagerRelayTests.NewKeyPem(), relay, direct: true);
        await using var b = NodeManagerRelayTests.NewManager(NodeManagerRelayTests.NewKeyPem(), relay, direct: true);
        await a.ConnectAsync(CancellationToken.None);
        await b.ConnectAsync(CancellationToken.None);
        var bAtA = a.GetOrCreateNode(b.LocalPublicKey);
        var aAtB = b.GetOrCreateNode(a.LocalPublicKey);
        var received = 0;
        aAtB.OnPacketReceived += _ => Interlocked.Increment(ref received);

        NodePingResult ping;
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Each round pings with a 2-second timeout and pauses 200 ms; rounds stop at the first p2p
        // result or after 15 seconds, and the assertion below decides.
        do
        {
            ping = await bAtA.PingAsync(TimeSpan.FromSeconds(2), CancellationToken.None);
            await Task.Delay(200);
        }
        while (ping.TransportKind != "p2p" && DateTime.UtcNow < deadline);

        Assert.Equal("p2p", ping.TransportKind);
        Assert.StartsWith("127.0.0.1:", ping.TransportEndpoint);
        Assert.Equal("p2p", a.GetTelemetrySnapshot().Peers.Single().Transport);
        Assert.True(await bAtA.SendPacketAsync(new byte[] { 0x45, 1 }, CancellationToken.None));

        // The filter now rejects every direct endpoint: traffic goes back through the relay.
        a.SetPeerUdpEndpointFilter(_ => false);
        // Only A's filter changed; B's still allows loopback.
        Assert.Equal("relay", (await bAtA.PingAsync(TimeSpan.FromSeconds(2), CancellationToken.None)).TransportKind);
        Assert.True(await bAtA.SendPacketAsync(new byte[] { 0x45, 2 }, CancellationToken.None));
        // Waits up to 5 seconds until B has counted both packets, the first sent directly and the
        // second through the relay.
        for (var i = 0; i < 50 && Volatile.Read(ref received) < 2; i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(2, received);
        Assert.Equal("relay", a.GetTelemetrySnapshot().Peers.Single().Transport);
    }
}
