using System.Net;
using Melmera.Stubs.ControlPlane;
using Melmera.Stubs.Relay;
using Xunit;

namespace Melmera.Tests;

/// <summary>Relay and control-plane stand-ins on loopback, and daemons pointed at them.</summary>
internal sealed class MeshTestBed : IAsyncDisposable
{
    private MeshTestBed(RelayServer relay, ControlPlaneServer controlPlane)
    {
        Relay = relay;
        ControlPlane = controlPlane;
    }

    public RelayServer Relay { get; }

    public ControlPlaneServer ControlPlane { get; }

    public static async Task<MeshTestBed> StartAsync()
    {
        var relay = RelayServer.Start(IPAddress.Loopback, DaemonTestHost.FreeTcpPort(), 0);
        // Two free ports are passed, one for each of the control plane's endpoints; the seed file
        // is read from the test output folder.
        var controlPlane = await ControlPlaneServer.StartAsync(IPAddress.Loopback, DaemonTestHost.FreeTcpPort(), DaemonTestHost.FreeTcpPort(), Path.Combine(AppContext.BaseDirectory, "seed.json"));
        return new MeshTestBed(relay, controlPlane);
    }

    /// <summary>The arguments that point a daemon at the stand-ins, with an adapter name of its own.</summary>
    public string[] DaemonArgs(string adapterName) =>
    [
        "--server-url", ControlPlane.GrpcUrl,
        "--relay-default-host", "127.0.0.1", "--relay-default-port", Relay.TcpEndpoint.Port.ToString(),
        "--relay-udp-echo-port", Relay.StunEndpoint.Port.ToString(),
        "--adapter-name", adapterName,
    ];

    public async ValueTask DisposeAsync()
    {
        // The control plane is stopped before the relay it points daemons at.
        await ControlPlane.DisposeAsync();
        await Relay.DisposeAsync();
    }
}

public class ControlPlaneTests
{
    /// <summary>
    /// A random suffix gives each test its own adapter name, so tests that run together don't share
    /// an adapter.
    /// </summary>
    private static string AdapterName() => "mcp" + Random.Shared.Next(10000, 99999);

    /// <summary>
    /// Checks /sys/class/net first, because Single throws when no interface has that name, for
    /// example after logout has removed the adapter.
    /// </summary>
    private static bool AdapterHasAddress(string adapter, string ip) =>
        File.Exists($"/sys/class/net/{adapter}/ifindex")
        && System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Name == adapter)
            .GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == ip);

    [Fact]
    public async Task AuthKeyLoginBringsTheNetworkUpAndSwapAndLogoutFollowIt()
    {
        await using var bed = await MeshTestBed.StartAsync();
        var adapter = AdapterName();
        await using var daemon = await DaemonTestHost.StartAsync(bed.DaemonArgs(adapter));

        // An unknown key is refused with invalid_auth_key.
        var wrong = await daemon.SendAsync(new { command = "login_with_auth_key", authKey = "no-such-key" });
        Assert.Equal("invalid_auth_key", wrong.GetProperty("code").GetString());

        var login = await daemon.SendAsync(new { command = "login_with_auth_key", authKey = "mk-home-ada" });
        Assert.True(login.GetProperty("success").GetBoolean());
        var status = login.GetProperty("status");
        Assert.True(status.GetProperty("isRegistered").GetBoolean());
        Assert.Equal("net-home", status.GetProperty("networkId").GetString());
        Assert.Equal("100.80.0.1", status.GetProperty("assignedIp").GetString());
        // The assigned address appears on the daemon's adapter, not just in its status.
        Assert.True(AdapterHasAddress(adapter, "100.80.0.1"));

        var networks = (await daemon.SendAsync(new { command = "list_user_networks" })).GetProperty("memberships");
        // The memberships are compared in order, net-home first.
        Assert.Equal(["net-home", "net-lab"], networks.EnumerateArray().Select(n => n.GetProperty("networkId").GetString()));

        var swapped = await daemon.SendAsync(new { command = "swap_network", networkId = "net-lab" });
        Assert.Equal("net-lab", swapped.GetProperty("status").GetProperty("networkId").GetString());
        // The swap moves the same adapter to net-lab's address, 100.81.0.1.
        Assert.True(AdapterHasAddress(adapter, "100.81.0.1"));

        // Logout removes the saved session and the adapter, and commands that need a session then
        // answer not_logged_in.
        Assert.True((await daemon.SendAsync(new { command = "logout" })).GetProperty("success").GetBoolean());
        Assert.False(File.Exists(Path.Combine(daemon.Folder, "session.secret")));
        Assert.False(File.Exists($"/sys/class/net/{adapter}/ifindex"));
        Assert.Equal("not_logged_in", (await daemon.SendAsync(new { command = "list_user_networks" })).GetProperty("code").GetString());
    }

    [Fact]
    public async Task LoginLinkCompletesWhenItsUrlIsOpened()
    {
        await using var bed = await MeshTestBed.StartAsync();
        var adapter = AdapterName();
        await using var daemon = await DaemonTestHost.StartAsync(bed.DaemonArgs(adapter));

        var login = (await daemon.SendAsync(new { command = "login_via_link" })).GetProperty("login");
        var url = login.GetProperty("loginUrl").GetString()!;
        Assert.StartsWith(bed.ControlPlane.WebUrl + "/login/", url);
        // Until the link is opened, the data plane stays down.
        Assert.False((await daemon.SendAsync(new { command = "get_status" })).GetProperty("status").GetProperty("isDataPlaneActive").GetBoolean());

        using var http = new HttpClient();
        Assert.True((await http.GetAsync(url)).IsSuccessStatusCode);
        // The link works once: opening it a second time fails.
        Assert.False((await http.GetAsync(url)).IsSuccessStatusCode);

        var networkId = "";
        // Polls every 200 ms, up to 50 times (about ten seconds), until the daemon reports
        // net-home.
        for (var i = 0; i < 50 && networkId != "net-home"; i++)
        {
            await Task.Delay(200);
            networkId = (await daemon.SendAsync(new { command = "get_status" })).GetProperty("status").GetProperty("networkId").GetString();
        }

        Assert.Equal("net-home", networkId);
        // A link login saves a session file, just as an auth-key login does.
        Assert.True(File.Exists(Path.Combine(daemon.Folder, "session.secret")));
    }
}
