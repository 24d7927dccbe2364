// Stand-in for the Melmera update feed (stubs/): serves feed.json and the package files of one folder over HTTP.
// A package file is named melmera_<version>_<architecture>.<deb|rpm|pkg>; the feed lists each with its SHA-256 (taken
// when the server starts) and names the newest version. A file "forced-version" in the folder, if present, holds a
// version that every member must install (the forced pin).
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Melmera.Stubs.UpdateFeed;

public sealed record FeedPackage(string Version, string Os, string Architecture, string Url, string Sha256);

public sealed record Feed(string LatestVersion, string? ForcedVersion, List<FeedPackage> Packages);

public sealed class UpdateFeedServer : IAsyncDisposable
{
    private readonly WebApplication app;

    private UpdateFeedServer(WebApplication app, string url)
    {
        this.app = app;
        FeedUrl = url + "/feed.json";
    }

    public string FeedUrl { get; }

    public static Feed BuildFeed(string folder)
    {
        var packages = new List<FeedPackage>();
        foreach (var file in Directory.GetFiles(folder))
        {
            var match = Regex.Match(Path.GetFileName(file), @"^melmera_(\d+(?:\.\d+){1,3})_([a-z0-9]+)\.(deb|rpm|pkg)$");
            if (match.Success)
            {
                var os = match.Groups[3].Value == "pkg" ? "macos" : "linux";
                packages.Add(new FeedPackage(match.Groups[1].Value, os, match.Groups[2].Value, "packages/" + Path.GetFileName(file),
                    Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant()));
            }
        }

        var latest = packages.Select(p => Version.Parse(p.Version)).DefaultIfEmpty(new Version(0, 0)).Max()!.ToString();
        var pinFile = Path.Combine(folder, "forced-version");
        return new Feed(latest, File.Exists(pinFile) ? File.ReadAllText(pinFile).Trim() : null, packages);
    }

    public static async Task<UpdateFeedServer> StartAsync(IPAddress listen, int port, string folder)
    {
        var feed = BuildFeed(folder);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(listen, port));
        var app = builder.Build();
        app.MapGet("/feed.json", () => Results.Json(feed));
        app.MapGet("/packages/{name}", (string name) =>
        {
            var path = Path.Combine(folder, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(File.ReadAllBytes(path), "application/octet-stream") : Results.NotFound();
        });
        await app.StartAsync();
        return new UpdateFeedServer(app, $"http://{listen}:{port}");
    }

    /// <summary>Completes when the host is asked to stop (SIGTERM, Ctrl+C).</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
