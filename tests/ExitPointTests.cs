using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace Melmera.Tests;

[Collection("mesh")]
public class ExitPointTests
{
    private static async Task<JsonElement> StatusAsync(MeshNamespaces mesh, int member) =>
        (await mesh.SendAsync(member, new { command = "get_status" })).GetProperty("status");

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

    [Fact]
    public async Task TrafficLeavesThroughAnApprovedExitPointUntilItIsTurnedOff()
    {
        await using var mesh = await MeshNamespaces.StartAsync(2, "--dns-enable-hosts-injection", "true");
        var beyond = await mesh.AddBeyondAsync(2);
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
        await WaitAsync(async () => (await StatusAsync(mesh, 2)).GetProperty("exitPointForwardingActive").GetBoolean(), "exit forwarding");
        await WaitAsync(async () => (await StatusAsync(mesh, 1)).GetProperty("connectableDevices")[0].GetProperty("exitPoint").GetBoolean(), "the approval to reach member1");

        var use = await mesh.SendAsync(1, new { command = "exit_point_use", target = "member2" });
        Assert.True(use.GetProperty("success").GetBoolean(), use.ToString());
        var status = use.GetProperty("status");
        Assert.True(status.GetProperty("exitPointRoutesActive").GetBoolean());
        Assert.Equal("member2", status.GetProperty("exitPointName").GetString());
        Assert.True(status.GetProperty("exitPointAllowLan").GetBoolean());
        var routes = (await MeshNamespaces.ExecAsync(mesh.Member(1), "ip", "route")).Output;
        Assert.Contains("0.0.0.0/1 dev", routes);
        Assert.DoesNotContain("10.0.0.0/8", routes); // the LAN stays outside the tunnel
        Assert.Contains($"{MeshNamespaces.HubAddress} via", routes); // the relay and control plane stay on the uplink

        // member1 reaches an address only member2 can reach, and arrives from member2's address.
        using (var client = MeshNamespaces.ConnectIn(mesh.Member(1), new IPEndPoint(IPAddress.Parse("10.204.0.2"), 8080)))
        using (var accepted = await listener.AcceptAsync().WaitAsync(TimeSpan.FromSeconds(10)))
        {
            Assert.Equal(IPAddress.Parse("10.204.0.1"), ((IPEndPoint)accepted.RemoteEndPoint!).Address);
        }

        Assert.True((await mesh.SendAsync(1, new { command = "exit_point_off" })).GetProperty("success").GetBoolean());
        Assert.DoesNotContain("0.0.0.0/1", (await MeshNamespaces.ExecAsync(mesh.Member(1), "ip", "route")).Output);
        Assert.Throws<SocketException>(() => MeshNamespaces.ConnectIn(mesh.Member(1), new IPEndPoint(IPAddress.Parse("10.204.0.2"), 8080)).Dispose());

        Assert.True((await mesh.SendAsync(1, new { command = "stop" })).GetProperty("success").GetBoolean());
        Assert.DoesNotContain("member2", File.ReadAllText(mesh.HostsFile(1)));
        Assert.True((await mesh.SendAsync(1, new { command = "start" })).GetProperty("success").GetBoolean());
        Assert.Contains("member2", File.ReadAllText(mesh.HostsFile(1)));
        Assert.True((await mesh.SendAsync(1, new { command = "logout" })).GetProperty("success").GetBoolean());
        Assert.DoesNotContain("member2", File.ReadAllText(mesh.HostsFile(1)));
    }
}
