/*
 * Hosts a daemon in-process for tests and talks to it over its line-based loopback IPC. StartAsync
 * builds the host with its own temp folder and a free port, and every request opens a new
 * connection, writes one JSON line and reads one line back.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace Melmera.Tests;

/// <summary>A melmerad built as Program builds it, on a free loopback port, with its state in a folder of its own.</summary>
internal sealed class DaemonTestHost : IAsyncDisposable
{
    private readonly IHost host;

    private DaemonTestHost(IHost host, int port, string folder)
    {
        this.host = host;
        Port = port;
        Folder = folder;
    }

    public int Port { get; }

    public string Folder { get; }

    public IServiceProvider Services => host.Services;

    public static async Task<DaemonTestHost> StartAsync(params string[] extraArgs)
    {
        // A new temp folder per host keeps node.secret and session files apart between tests.
        var folder = Directory.CreateTempSubdirectory("melmerad-test").FullName;
        var port = FreeTcpPort();
        // Extra arguments come after the test's own, so callers add options and cannot drop the
        // IPC port or secret path.
        string[] args = ["--ipc-port", port.ToString(), "--node-secret-path", Path.Combine(folder, "node.secret"), .. extraArgs];
        var host = Melmera.Daemon.Program.BuildHost(args);
        await host.StartAsync();
        return new DaemonTestHost(host, port, folder);
    }

    public static int FreeTcpPort()
    {
        // Binding port 0 lets the OS choose a free port; the listener is released right away, so
        // the port is free only at that moment.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Sends one raw request line and returns the parsed response.</summary>
    public async Task<JsonElement> SendRawAsync(string line)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, Port);
        var stream = client.GetStream();
        // The newline ends the request, which the daemon reads as a single line.
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        using var reader = new StreamReader(stream);
        // One line is read as the whole answer; after 60 seconds WaitAsync throws instead of
        // hanging.
        var answer = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        // Clone makes the element independent of the JsonDocument it was parsed from.
        return JsonDocument.Parse(answer!).RootElement.Clone();
    }

    public Task<JsonElement> SendAsync(object request) => SendRawAsync(JsonSerializer.Serialize(request));

    public async ValueTask DisposeAsync()
    {
        await host.StopAsync();
        host.Dispose();
    }
}
