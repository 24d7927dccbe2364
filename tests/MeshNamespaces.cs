using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melmera.Tests;

/// <summary>
/// Test hosts in network namespaces made for the run: a hub running the relay and control-plane stand-ins on
/// 10.203.0.1, and members m1..mN, each on a veth pair to the hub (10.203.i.2, the hub 10.203.i.1, forwarding
/// between them). Each member runs melmerad as a user would, from its build output.
/// </summary>
internal sealed class MeshNamespaces : IAsyncDisposable
{
    private const int CLONE_NEWNET = 0x40000000;
    public const string HubAddress = "10.203.0.1";

    /// <summary>
    /// Namespace and interface names grow from this prefix: process id 1234567 gives 1234567 %
    /// 100000 = 34567, so the hub is mt34567h, member 1 is mt34567m1 and its veth ends are
    /// mt34567m1h and mt34567m1v, short enough for Linux interface names.
    /// </summary>
    private readonly string prefix = "mt" + Environment.ProcessId % 100000;
    private readonly List<Process> processes = [];
    private readonly string folder = Directory.CreateTempSubdirectory("melmera-mesh").FullName;
    private readonly StringBuilder controlPlaneLog = new();

    [DllImport("libc", SetLastError = true)]
    private static extern int setns(int fd, int nstype);

    public string Hub => prefix + "h";

    public string Member(int index) => $"{prefix}m{index}";

    public string ControlPlaneLog
    {
        get
        {
            lock (controlPlaneLog)
            {
                return controlPlaneLog.ToString();
            }
        }
    }

    /// <summary>
    /// Walks up from the test output directory until one holds Melmera.sln; at the filesystem root
    /// Parent is null, so a missing solution file ends in a NullReferenceException.
    /// </summary>
    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Melmera.sln")))
        {
            dir = dir.Parent!;
        }

        return dir.FullName;
    }

    public static Task<MeshNamespaces> StartAsync(int members, params string[] daemonArgs) => StartAsync(members, _ => { }, daemonArgs);

    /// <summary>As above, with the control-plane stand-in's seed changed by <paramref name="editSeed"/> first.</summary>
    public static async Task<MeshNamespaces> StartAsync(int members, Action<JsonNode> editSeed, params string[] daemonArgs)
    {
        var mesh = new MeshNamespaces();
        // If building stops partway, disposing first removes the processes and namespaces made so
        // far, then the original exception is rethrown.
        try
        {
            await mesh.BuildAsync(members, editSeed, daemonArgs);
            return mesh;
        }
        catch
        {
            await mesh.DisposeAsync();
            throw;
        }
    }

    private async Task BuildAsync(int members, Action<JsonNode> editSeed, string[] daemonArgs)
    {
        // The hub holds HubAddress as a /32 on its loopback, so it answers on that address
        // whichever veth a packet arrives through, and IP forwarding lets members reach each other
        // through it.
        await Ip("netns", "add", Hub);
        await Ip("-n", Hub, "link", "set", "lo", "up");
        await Ip("-n", Hub, "addr", "add", HubAddress + "/32", "dev", "lo");
        await Run("ip", "netns", "exec", Hub, "sysctl", "-qw", "net.ipv4.ip_forward=1");
        for (var i = 1; i <= members; i++)
        {
            var member = Member(i);
            await Ip("netns", "add", member);
            // Name lookups in a member fail at once: nothing answers DNS on its loopback.
            Directory.CreateDirectory($"/etc/netns/{member}");
            File.WriteAllText($"/etc/netns/{member}/resolv.conf", "nameserver 127.0.0.1\n");
            await Ip("-n", member, "link", "set", "lo", "up");
            await Ip("link", "add", $"{member}h", "netns", Hub, "type", "veth", "peer", "name", $"{member}v", "netns", member);
            await Ip("-n", Hub, "addr", "add", $"10.203.{i}.1/24", "dev", $"{member}h");
            await Ip("-n", Hub, "link", "set", $"{member}h", "up");
            await Ip("-n", member, "addr", "add", $"10.203.{i}.2/24", "dev", $"{member}v");
            await Ip("-n", member, "link", "set", $"{member}v", "up");
            await Ip("-n", member, "route", "add", "default", "via", $"10.203.{i}.1");
        }

        var stubs = AppContext.BaseDirectory;
        var seed = Path.Combine(folder, "seed.json");
        var seedJson = JsonNode.Parse(File.ReadAllText(Path.Combine(stubs, "seed.json")))!;
        editSeed(seedJson);
        File.WriteAllText(seed, seedJson.ToJsonString().Replace("\"127.0.0.1\"", $"\"{HubAddress}\""));
        Start(Hub, Path.Combine(stubs, "Melmera.Relay.StandIn"), null, "--listen", HubAddress, "--tcp-port", "7443", "--stun-port", "3478");
        Start(Hub, Path.Combine(stubs, "Melmera.ControlPlane.StandIn"), controlPlaneLog, "--listen", HubAddress, "--grpc-port", "5080", "--web-port", "5081", "--seed", seed);
        // Daemons start only after the control plane's gRPC port and the relay's TCP port accept
        // connections at HubAddress.
        await WaitForPortAsync(Hub, 5080);
        await WaitForPortAsync(Hub, 7443);

        // The daemon comes from the Debug net10.0 build output under the repository root, so it
        // must already be built.
        var daemon = Path.Combine(RepoRoot(), "006_MelmeraDaemon", "bin", "Debug", "net10.0", "melmerad");
        for (var i = 1; i <= members; i++)
        {
            // Every daemon uses IPC port 47600, which works because each listens on its own
            // namespace's loopback; secret and hosts paths are per member under the run folder,
            // and daemonArgs come last.
            Start(Member(i), daemon, null,
            [
                "--ipc-port", "47600", "--node-secret-path", Path.Combine(folder, Member(i), "node.secret"),
                "--server-url", $"http://{HubAddress}:5080", "--relay-default-host", HubAddress, "--relay-default-port", "7443",
                "--relay-udp-echo-port", "3478", "--computer-name", $"member{i}", "--keepalive-interval-seconds", "2",
                "--dns-hosts-file-path", HostsFile(i), .. daemonArgs,
            ]);
        }

        for (var i = 1; i <= members; i++)
        {
            await WaitForPortAsync(Member(i), 47600);
        }
    }

    public string HostsFile(int index) => Path.Combine(folder, Member(index), "hosts");

    /// <summary>A namespace "beyond" member <paramref name="index"/>: reachable only through it, 10.204.0.1 (member) - 10.204.0.2.</summary>
    public async Task<string> AddBeyondAsync(int index)
    {
        var beyond = prefix + "x";
        await Ip("netns", "add", beyond);
        await Ip("-n", beyond, "link", "set", "lo", "up");
        await Ip("link", "add", $"{beyond}m", "netns", Member(index), "type", "veth", "peer", "name", $"{beyond}v", "netns", beyond);
        await Ip("-n", Member(index), "addr", "add", "10.204.0.1/24", "dev", $"{beyond}m");
        await Ip("-n", Member(index), "link", "set", $"{beyond}m", "up");
        await Ip("-n", beyond, "addr", "add", "10.204.0.2/24", "dev", $"{beyond}v");
        await Ip("-n", beyond, "link", "set", $"{beyond}v", "up");
        return beyond;
    }

    /// <summary>One control-channel request to member <paramref name="index"/>'s daemon.</summary>
    public async Task<JsonElement> SendAsync(int index, object request)
    {
        // Connects inside the member's namespace to its daemon on loopback, writes the request as
        // one JSON line and reads one reply line, waiting at most 60 seconds.
        using var socket = ConnectIn(Member(index), new IPEndPoint(IPAddress.Loopback, 47600));
        await using var stream = new NetworkStream(socket, ownsSocket: false);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request) + "\n"));
        using var reader = new StreamReader(stream);
        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return JsonDocument.Parse(line!).RootElement.Clone();
    }

    /// <summary>Runs a command inside a namespace; returns its exit code and output.</summary>
    public static async Task<(int ExitCode, string Output)> ExecAsync(string ns, params string[] command)
    {
        using var process = Process.Start(StartInfo("ip", ["netns", "exec", ns, .. command]))!;
        var output = await process.StandardOutput.ReadToEndAsync() + await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }

    /// <summary>A TCP socket created inside <paramref name="ns"/> and connected there.</summary>
    public static Socket ConnectIn(string ns, IPEndPoint endpoint) => InNamespace(ns, () =>
    {
        var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.Connect(endpoint);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    });

    /// <summary>A TCP listener created inside <paramref name="ns"/>.</summary>
    public static Socket ListenIn(string ns, IPEndPoint endpoint) => InNamespace(ns, () =>
    {
        var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(endpoint);
        socket.Listen();
        return socket;
    });

    /// <summary>
    /// setns changes only the calling thread's network namespace, so the switch happens on a new
    /// thread that ends after create, while the socket keeps the namespace it was made in.
    /// /run/netns/&lt;name&gt; is where ip netns keeps the handle; any failure is rethrown on the
    /// caller.
    /// </summary>
    private static Socket InNamespace(string ns, Func<Socket> create)
    {
        Socket? socket = null;
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                using var handle = File.OpenHandle($"/run/netns/{ns}");
                if (setns((int)handle.DangerousGetHandle(), CLONE_NEWNET) != 0)
                {
                    throw new IOException($"setns({ns}) failed: errno {Marshal.GetLastWin32Error()}");
                }

                socket = create();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.Start();
        thread.Join();
        return failure is null ? socket! : throw failure;
    }

    private static async Task WaitForPortAsync(string ns, int port)
    {
        for (var i = 0; i < 150; i++)
        {
            try
            {
                ConnectIn(ns, new IPEndPoint(ns.EndsWith('h') ? IPAddress.Parse(HubAddress) : IPAddress.Loopback, port)).Dispose();
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(200);
            }
        }

        throw new TimeoutException($"Nothing listens on port {port} in {ns}.");
    }

    private void Start(string ns, string program, StringBuilder? log, params string[] args)
    {
        // Output lines go to log only when one is given; standard error is read and dropped, and
        // reading both keeps the child from stalling on a full pipe.
        var process = Process.Start(StartInfo("ip", ["netns", "exec", ns, program, .. args]))!;
        process.OutputDataReceived += (_, e) => { if (log is not null) lock (log) log.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        processes.Add(process);
    }

    private static ProcessStartInfo StartInfo(string program, string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        return info;
    }

    private static Task Ip(params string[] args) => Run("ip", args);

    private static async Task Run(string program, params string[] args)
    {
        using var process = Process.Start(StartInfo(program, args))!;
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{program} {string.Join(' ', args)}: {error}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var process in processes)
        {
            try
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
            catch (InvalidOperationException)
            {
            }
        }

        // Deletes the hub, the beyond namespace and members 1 to 9 whether or not they were made;
        // the exit code of ip netns del is not checked, so absent names pass quietly.
        foreach (var ns in new[] { Hub, prefix + "x" }.Concat(Enumerable.Range(1, 9).Select(Member)))
        {
            using var process = Process.Start(StartInfo("ip", ["netns", "del", ns]))!;
            await process.WaitForExitAsync();
            if (Directory.Exists($"/etc/netns/{ns}"))
            {
                Directory.Delete($"/etc/netns/{ns}", recursive: true);
            }
        }
    }
}
