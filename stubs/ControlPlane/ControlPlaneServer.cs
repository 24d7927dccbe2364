// Stand-in for the Melmera control plane (stubs/): the web host. gRPC (HTTP/2 without TLS) on one loopback port,
// the login-link pages (HTTP/1.1) on another.
using System.Net;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Melmera.Stubs.ControlPlane;

public sealed class ControlPlaneServer : IAsyncDisposable
{
    private readonly WebApplication app;

    private ControlPlaneServer(WebApplication app, IPAddress listen, int grpcPort, int webPort)
    {
        this.app = app;
        GrpcUrl = $"http://{listen}:{grpcPort}";
        WebUrl = $"http://{listen}:{webPort}";
    }

    public string GrpcUrl { get; }

    public string WebUrl { get; }

    public static async Task<ControlPlaneServer> StartAsync(IPAddress listen, int grpcPort, int webPort, string seedPath)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Melmera", LogLevel.Information);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(listen, grpcPort, endpoint => endpoint.Protocols = HttpProtocols.Http2);
            kestrel.Listen(listen, webPort, endpoint => endpoint.Protocols = HttpProtocols.Http1);
        });
        var state = new ControlPlaneState(ControlPlaneState.LoadSeed(seedPath), $"http://{listen}:{webPort}");
        builder.Services.AddSingleton(state);
        builder.Services.AddGrpc();
        builder.Services.AddSingleton<ControlPlaneService>();

        var app = builder.Build();
        app.MapGrpcService<ControlPlaneService>();
        app.MapGet("/login/{code}", (string code, ControlPlaneService service) =>
            service.CompleteLoginLink(code)
                ? Results.Text($"Logged in as {state.Seed.LoginLinkUser}. You can close this page.\n")
                : Results.NotFound("This login link is unknown, expired or already used.\n"));
        await app.StartAsync();
        return new ControlPlaneServer(app, listen, grpcPort, webPort);
    }

    /// <summary>Completes when the host is asked to stop (SIGTERM, Ctrl+C).</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
