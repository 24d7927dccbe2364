using Xunit;

namespace Melmera.Tests;

/// <summary>
/// Every mesh in a process uses the same name prefix, so mesh tests must not run in parallel; this
/// collection turns parallel runs off.
/// </summary>
[CollectionDefinition("mesh", DisableParallelization = true)]
public class MeshCollection
{
}

[Collection("mesh")]
public class PeerTrafficTests
{
    private static async Task LoginAsync(MeshNamespaces mesh, int member)
    {
        var login = await mesh.SendAsync(member, new { command = "login_with_auth_key", authKey = "mk-home-ada" });
        // The full reply becomes the failure message.
        Assert.True(login.GetProperty("success").GetBoolean(), login.ToString());
    }

    [Fact]
    public async Task MembersReachEachOtherThroughTheirAdapters()
    {
        await using var mesh = await MeshNamespaces.StartAsync(2);
        await LoginAsync(mesh, 1);
        await LoginAsync(mesh, 2);

        // IP packets cross both data planes: ICMP from member1's adapter to member2's and back.
        var ping = await MeshNamespaces.ExecAsync(mesh.Member(1), "ping", "-c", "3", "-W", "5", "100.80.0.2");
        Assert.True(ping.ExitCode == 0, ping.Output);
        Assert.Equal(0, (await MeshNamespaces.ExecAsync(mesh.Member(2), "ping", "-c", "1", "-W", "5", "100.80.0.1")).ExitCode);

        var reply = (await mesh.SendAsync(1, new { command = "ping", target = "member2" })).GetProperty("ping");
        Assert.Equal("100.80.0.2", reply.GetProperty("assignedIp").GetString());
        Assert.Contains(reply.GetProperty("transportKind").GetString(), new[] { "p2p", "relay" });
        Assert.True(reply.GetProperty("roundTripTimeMilliseconds").GetDouble() > 0);

        var network = (await mesh.SendAsync(1, new { command = "get_acls" })).GetProperty("acls").GetProperty("networks")[0];
        Assert.Equal("members", network.GetProperty("inboundRules")[0].GetProperty("Name").GetString());
        Assert.Equal("100.80.0.2", network.GetProperty("members")[0].GetProperty("assignedIp").GetString());

        var peers = (await mesh.SendAsync(1, new { command = "get_telemetry" })).GetProperty("telemetry").GetProperty("peers");
        Assert.Equal("member2", peers[0].GetProperty("peerName").GetString());

        // Activity logs are on in the seed's network: the forwarded packets reach the stand-in as flows.
        for (var i = 0; i < 50 && !mesh.ControlPlaneLog.Contains("flow records"); i++)
        {
            // Up to 50 pauses of 200 ms, about 10 seconds, before the check below.
            await Task.Delay(200);
        }

        Assert.Contains("flow records", mesh.ControlPlaneLog);

        // A member that stops and starts is reached again within seconds: first by the other side, then by itself.
        foreach (var (restarted, other) in new[] { (1, 2), (2, 1) })
        {
            // Each member is restarted in turn; the other member pings it first, then it pings
            // back, each with a 4-second timeout.
            Assert.True((await mesh.SendAsync(restarted, new { command = "stop" })).GetProperty("success").GetBoolean());
            Assert.True((await mesh.SendAsync(restarted, new { command = "start" })).GetProperty("success").GetBoolean());
            foreach (var (from, to) in new[] { (other, restarted), (restarted, other) })
            {
                var again = await mesh.SendAsync(from, new { command = "ping", target = $"member{to}", timeoutMilliseconds = 4000 });
                Assert.True(again.GetProperty("success").GetBoolean(), again.ToString());
            }
        }
    }

    [Fact]
    public async Task PingAnswersErrorsForUnknownAndSilentPeers()
    {
        await using var mesh = await MeshNamespaces.StartAsync(2);
        await LoginAsync(mesh, 1);
        await LoginAsync(mesh, 2);

        // A name that matches no peer is answered with the code peer_not_found.
        Assert.Equal("peer_not_found", (await mesh.SendAsync(1, new { command = "ping", target = "nobody" })).GetProperty("code").GetString());

        // member2's daemon stops: its data plane is down, so nothing answers.
        Assert.True((await mesh.SendAsync(2, new { command = "stop" })).GetProperty("success").GetBoolean());
        // A stopped peer pinged by address with a 1.5-second timeout gives the code timeout.
        var silent = await mesh.SendAsync(1, new { command = "ping", target = "100.80.0.2", timeoutMilliseconds = 1500 });
        Assert.Equal("timeout", silent.GetProperty("code").GetString());
    }
}
