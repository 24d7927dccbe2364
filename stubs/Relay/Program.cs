// Stand-in for the Melmera relay server (stubs/): relays node messages between authenticated members over TCP
// and answers STUN binding requests over UDP. Usage: melmera-relay [--listen 127.0.0.1] [--tcp-port 7443] [--stun-port 3478]
using System.Net;
using Melmera.Stubs.Relay;

var listen = IPAddress.Loopback;
int tcpPort = 7443, stunPort = 3478;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--listen": listen = IPAddress.Parse(args[i + 1]); break;
        case "--tcp-port": tcpPort = int.Parse(args[i + 1]); break;
        case "--stun-port": stunPort = int.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

await using var server = RelayServer.Start(listen, tcpPort, stunPort);
Console.WriteLine($"relay stand-in listening: tcp {server.TcpEndpoint}, stun udp {server.StunEndpoint}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
