/*
 * Sends one control request to the local daemon over a new TCP connection to the loopback address
 * and reads back one response line. A failed connection, an early close and an empty answer all
 * become IOException. A response coded "daemon_stopped" is not returned; it becomes
 * DaemonStoppedException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Melmera.Daemon;

namespace Melmera.Cli;

/// <summary>The daemon's control channel: one newline-terminated JSON request to 127.0.0.1:port, one JSON line back.</summary>
internal sealed class DaemonClient(int port)
{
    /// <summary>The daemon's default TapClient:Ipc:Port.</summary>
    public const int DefaultPort = 47600;

    public async Task<DaemonControlResponse> SendAsync(DaemonControlRequest request, CancellationToken cancellationToken = default)
    {
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port, cancellationToken);
        }
        catch (SocketException)
        {
            throw new IOException($"melmerad is not running: nothing listens on 127.0.0.1:{port}.");
        }

        var stream = client.GetStream();
        // The newline ends the request. The answer is read only up to its first newline, so
        // anything after that is ignored.
        var line = JsonSerializer.Serialize(request, MelmeraJsonSerializerContext.Default.DaemonControlRequest) + "\n";
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line), cancellationToken);
        using var reader = new StreamReader(stream);
        var answer = await reader.ReadLineAsync(cancellationToken)
            ?? throw new IOException("melmerad closed the control connection without an answer.");
        var response = JsonSerializer.Deserialize(answer, MelmeraJsonSerializerContext.Default.DaemonControlResponse)
            ?? throw new IOException("melmerad answered an empty response.");
        // Error may be null; the fallback message then tells the user how to start the daemon.
        if (response.Code == "daemon_stopped")
        {
            throw new DaemonStoppedException(response.Error ?? "melmera is not running. Run `melmera start`.");
        }

        return response;
    }
}
