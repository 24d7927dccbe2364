/*
 * Accepts loopback TCP connections on the configured port and hands each one to
 * DaemonControlRequestProcessor on its own task, so a slow client does not hold up the accept
 * loop. StartAsync binds the socket, ExecuteAsync accepts until the stopping token fires, and the
 * finally block frees the port.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Melmera.Daemon;

/// <summary>The control channel: a loopback TCP listener on TapClient:Ipc:Port; each connection carries one request.</summary>
internal sealed class DaemonControlListener : BackgroundService
{
    private readonly DaemonControlRequestProcessor processor;
    private readonly ILogger<DaemonControlListener> logger;
    private readonly TcpListener listener;

    public DaemonControlListener(DaemonControlRequestProcessor processor, IOptions<TapClientOptions> options, ILogger<DaemonControlListener> logger)
    {
        this.processor = processor;
        this.logger = logger;
        // Binding to IPAddress.Loopback means only processes on this machine can reach the port.
        listener = new TcpListener(IPAddress.Loopback, options.Value.Ipc.Port);
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Bind before the host reports started, so a port in use fails the start.
        listener.Start();
        logger.LogInformation("Control channel listening on {Endpoint}.", listener.LocalEndpoint);
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stoppingToken);
                // The task is not awaited. ServeAsync disposes the client itself and logs
                // connections that end early, and the stopping token is passed down to the
                // processor.
                _ = Task.Run(() => ServeAsync(client, stoppingToken), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on cancellation and on any other exception from the accept loop, so the port is
            // released either way.
            listener.Stop();
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stoppingToken)
    {
        using (client)
        {
            try
            {
                // The stream belongs to client, so leaving the using block also closes the stream.
                await processor.HandleAsync(client.GetStream(), stoppingToken);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // Only I/O, cancellation and disposal errors are logged here, at debug level;
                // other exceptions leave ServeAsync.
                logger.LogDebug("Control connection ended early: {Message}", ex.Message);
            }
        }
    }
}
