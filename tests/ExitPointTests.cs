/*
 * Runs daemons in network namespaces to test exit points. In the first test, member1 uses member2
 * as an exit point on request, and the test checks the routes, the source address and the
 * hosts-file entries. In the second test, the network mandates member2 as the exit point, so
 * member1's internet traffic is blocked, carried through member2, or sent directly, depending on
 * the directive and on whether member2 serves. ArrivesFromAsync shows which address a connection
 * comes from.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Melmera.Tests;

/// <summary>
/// xUnit does not run tests in the same collection in parallel, so these mesh tests never set up
/// namespaces at the same time.
/// </summary>
[Collection("mesh")]
public class ExitPointTests
{
    private static async Task<JsonElement> StatusAsync(MeshNamespaces mesh, int member) =>
        (await mesh.SendAsync(member, new { command = "get_status" })).GetProperty("status");

    /// <summary>
    /// Polls every 200 ms, up to 75 times (about fifteen seconds), and fails the test with the
    /// given description if the condition never holds.
    /// </summary>
    private static async Task WaitAsync(Func<Task<bool>> condition, string what)
    {
        for (var i = 0; i < 75; i++)
        {
            if (await condition())
            {
                return;
            }

            await Task.Delay(200);
        }

        Assert.Fail($"timed out waiting for {what}");
    }

    /// <summary>Connects from <paramref name="member"/> to <paramref name="listener"/>; the address the connection arrives from.</summary>
    private static async Task<IPAddress> ArrivesFromAsync(MeshNamespaces mesh, int member, Socket listener)
    {
        // The connection is opened from inside the member's namespace and accepted with a
        // ten-second limit; the accepted socket's remote address is the source seen after any NAT.
        using var client = MeshNamespaces.ConnectIn(mesh.Member(member), (IPEndPoint)listener.LocalEndPoint!);
        using var accepted = await listener.AcceptAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return ((IPEndPoint)accepted.RemoteEndPoint!).Address;
    }

    [Fact]
    public async Task TrafficLeavesThroughAnApprovedExitPointUntilItIsTurnedOff()
    {
        // A fallback control plane whose name does not resolve is not pinned, and keeps nothing else from working.
        await using var mesh = await MeshNamespaces.StartAsync(2, "--dns-enable-hosts-injection", "true", "--fallback-server-url", "http://controlplane.invalid:5080");
        var beyond = await mesh.AddBeyondAsync(2);
        // The listener is in the namespace added beyond member2, on an address that only member2
        // can reach.
        using var listener = MeshNamespaces.ListenIn(beyond, new IPEndPoint(IPAddress.Parse("10.204.0.2"), 8080));
        foreach (var member in new[] { 1, 2 })
        {
            Assert.True((await mesh.SendAsync(member, new { command = "login_with_auth_key", authKey = "mk-home-ada" })).GetProperty("success").GetBoolean());
        }

        // Peer names land in each member's hosts file.
        await WaitAsync(() => Task.FromResult(File.Exists(mesh.HostsFile(1)) && File.ReadAllText(mesh.HostsFile(1)).Contains("member2.melmera")), "the hosts file");
        Assert.Contains("100.80.0.2", File.ReadAllText(mesh.HostsFile(1)));

        // A member that is not an exit point cannot be used as one.
        Assert.Equal("not_exit_point", (await mesh.SendAsync(1, new { command = "exit_point_use", target = "member2" })).GetProperty("code").GetString());

        Assert.True((await mesh.SendAsync(2, new { command = "exit_point_advertise", target = "on" })).GetProperty("success").GetBoolean());
        // member2 starts forwarding only after it has advertised; member1 must also see member2
        // marked as an exit point before exit_point_use can succeed.
        await WaitAsync(async () => (await StatusAsync(mesh, 2)).GetProperty("exitPointForwardingActive").GetBoolean(), "exit forwarding");
        await WaitAsync(async () => (await StatusAsync(mesh, 1)).GetProperty("connectableDevices")[0].GetProperty("exitPoint").GetBoolean(), "the approval to reach member1");

        var use = await mesh.SendAsync(1, new { command = "exit_point_use", target = "member2" });
        Assert.True(use.GetProperty("success").GetBoolean(), use.ToString());
        var status = use.GetProperty("status");
        Assert.True(status.GetProperty("exitPointRoutesActive").GetBoolean());
        Assert.Equal("member2", status.GetProperty("exitPointName").GetString());
        // exit_point_use was sent without a LAN setting, and status reports LAN access as allowed.
        Assert.True(status.GetProperty("exitPointAllowLan").GetBoolean());
        var routes = (await MeshNamespaces.ExecAsync(mesh.Member(1), "ip", "route")).Output;
        Assert.Contains("0.0.0.0/1 dev", routes);
        Assert.DoesNotContain("10.0.0.0/8", routes); // the LAN stays outside the tunnel
        Assert.Contains($"{MeshNamespaces.HubAddress} via", routes); // the relay and control plane stay on the uplink

        // member1 reaches an address only member2 can reach, and arrives from member2's address.
        Assert.Equal(IPAddress.Parse("10.204.0.1"), await ArrivesFromAsync(mesh, 1, listener));

        // Once the exit point is off, its route is gone, and the beyond address can no longer be
        // reached from member1.
        Assert.True((await mesh.SendAsync(1, new { command = "exit_point_off" })).GetProperty("success").GetBoolean());
        Assert.DoesNotContain("0.0.0.0/1", (await MeshNamespaces.ExecAsync(mesh.Member(1), "ip", "route")).Output);
        Assert.Throws<SocketException>(() => MeshNamespaces.ConnectIn(mesh.Member(1), new IPEndPoint(IPAddress.Parse("10.204.0.2"), 8080)).Dispose());

        // The hosts-file entries follow the daemon's state: they are removed on stop, restored on
        // start, and removed again on logout.
        Assert.True((await mesh.SendAsync(1, new { command = "stop" })).GetProperty("success").GetBoolean());
        Assert.DoesNotContain("member2", File.ReadAllText(mesh.HostsFile(1)));
        Assert.True((await mesh.SendAsync(1, new { command = "start" })).GetProperty("success").GetBoolean());
        Assert.Contains("member2", File.ReadAllText(mesh.HostsFile(1)));
        Assert.True((await mesh.SendAsync(1, new { command = "logout" })).GetProperty("success").GetBoolean());
        Assert.DoesNotContain("member2", File.ReadAllText(mesh.HostsFile(1)));
    }

    [Fact]
    public async Task AMandatoryExitPointCarriesTheTrafficOrClosesTheInternetOff()
    {
        await using var mesh = await MeshNamespaces.StartAsync(2, seed =>
        {
            // Judging by the later swap to net-lab, entry 0 is net-home and fails closed, while
            // entry 1 is net-lab and fails open; both name member2.
            seed["networks"]![0]!["exitPointDirective"] = new JsonObject { ["mandatory"] = true, ["exitPoint"] = "member2", ["failOpen"] = false };
            seed["networks"]![1]!["exitPointDirective"] = new JsonObject { ["mandatory"] = true, ["exitPoint"] = "member2", ["failOpen"] = true };
        });

        // An internet address beyond the hub, outside the mesh and every LAN.
        Assert.Equal(0, (await MeshNamespaces.ExecAsync(mesh.Hub, "ip", "addr", "add", "198.51.100.1/32", "dev", "lo")).ExitCode);
        using var listener = MeshNamespaces.ListenIn(mesh.Hub, new IPEndPoint(IPAddress.Parse("198.51.100.1"), 8080));
        foreach (var member in new[] { 1, 2 })
        {
            Assert.True((await mesh.SendAsync(member, new { command = "login_with_auth_key", authKey = "mk-home-ada" })).GetProperty("success").GetBoolean());
        }

        // member2 does not serve: member1 fails closed, yet still reaches the mesh.
        Assert.True((await StatusAsync(mesh, 1)).GetProperty("exitPointMandatory").GetBoolean());
        // The mandated exit point is not serving and the directive does not fail open, so the
        // internet address is unreachable.
        Assert.Throws<SocketException>(() => MeshNamespaces.ConnectIn(mesh.Member(1), (IPEndPoint)listener.LocalEndPoint!).Dispose());
        // Traffic to other mesh members is not blocked: pinging member2's mesh address still
        // succeeds.
        Assert.Equal(0, (await MeshNamespaces.ExecAsync(mesh.Member(1), "ping", "-c", "1", "-W", "5", "100.80.0.2")).ExitCode);

        // member2 serves: member1's traffic leaves through it without `exit-point use`.
        Assert.True((await mesh.SendAsync(2, new { command = "exit_point_advertise", target = "on" })).GetProperty("success").GetBoolean());
        await WaitAsync(async () => (await StatusAsync(mesh, 1)).GetProperty("exitPointRoutesActive").GetBoolean(), "the mandated exit point's routes");
        Assert.Equal(IPAddress.Parse("10.203.2.2"), await ArrivesFromAsync(mesh, 1, listener));
        // The reply to exit_point_off names member2, the mandated exit point.
        Assert.Contains("through member2", (await mesh.SendAsync(1, new { command = "exit_point_off" })).GetProperty("message").GetString());

        // A directive that fails open, with its exit point absent from the network: member1 leaves directly.
        Assert.True((await mesh.SendAsync(1, new { command = "swap_network", networkId = "net-lab" })).GetProperty("success").GetBoolean());
        var status = await StatusAsync(mesh, 1);
        Assert.True(status.GetProperty("exitPointFailOpen").GetBoolean());
        Assert.False(status.GetProperty("exitPointRoutesActive").GetBoolean());
        // With no exit point routes, the connection arrives from member1's own address.
        Assert.Equal(IPAddress.Parse("10.203.1.2"), await ArrivesFromAsync(mesh, 1, listener));
    }
}
