// Stand-in for the Melmera control plane (stubs/), for members on this machine. Usage:
//   melmera-control-plane [--listen 127.0.0.1] [--grpc-port 5080] [--web-port 5081] [--seed seed.json]
using System.Net;
using Melmera.Stubs.ControlPlane;

var listen = IPAddress.Loopback;
int grpcPort = 5080, webPort = 5081;
var seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--listen": listen = IPAddress.Parse(args[i + 1]); break;
        case "--grpc-port": grpcPort = int.Parse(args[i + 1]); break;
        case "--web-port": webPort = int.Parse(args[i + 1]); break;
        case "--seed": seed = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

await using var server = await ControlPlaneServer.StartAsync(listen, grpcPort, webPort, seed);
Console.WriteLine($"control-plane stand-in: gRPC {server.GrpcUrl}, login links {server.WebUrl}");
await server.WaitForShutdownAsync();
return 0;
