// Stand-in for the Melmera update feed (stubs/). Usage:
//   melmera-update-feed --folder DIR [--listen 127.0.0.1] [--port 5090]
using System.Net;
using Melmera.Stubs.UpdateFeed;

var listen = IPAddress.Loopback;
var port = 5090;
string? folder = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--listen": listen = IPAddress.Parse(args[i + 1]); break;
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--folder": folder = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

if (folder is null || !Directory.Exists(folder))
{
    Console.Error.WriteLine("--folder DIR (an existing folder of package files) is required");
    return 2;
}

await using var server = await UpdateFeedServer.StartAsync(listen, port, folder);
Console.WriteLine($"update-feed stand-in: {server.FeedUrl}");
await server.WaitForShutdownAsync();
return 0;
