/*
 * Updates the installed CLI package. It reads a JSON feed, from the environment variable if that
 * is non-empty and otherwise from the loopback default, and asks UpdateTargetLogic whether and
 * what to install. It then requires root and an https or loopback feed, downloads the package
 * matching the version, OS and architecture into a fresh temporary folder, and checks its SHA-256
 * against the feed. Only then does it run dpkg, rpm or the macOS installer. Every failure is
 * raised as IOException, which the CLI entry point turns into exit code 1.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Melmera.Cli;

/// <summary>
/// melmera update: reads the update feed (MELMERA_UPDATE_FEED, else the local feed), plans with
/// <see cref="UpdateTargetLogic"/>, and installs the package for this architecture with the platform's package
/// installer once its SHA-256 matches the feed.
/// </summary>
internal sealed class UpdateCommand(TextWriter output)
{
    public const string FeedSetting = "MELMERA_UPDATE_FEED";
    public const string DefaultFeedUrl = "http://127.0.0.1:5090/feed.json";

    internal sealed record FeedPackage(string Version, string Os, string Architecture, string Url, string Sha256);

    internal sealed record Feed(string LatestVersion, string? ForcedVersion, List<FeedPackage> Packages);

    /// <summary>
    /// The assembly version of the running CLI, with 0.0 when none is set, so that any feed version
    /// compares as newer.
    /// </summary>
    public static Version InstalledVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    public async Task<int> RunAsync(UpdateOptions options)
    {
        var feedUrl = new Uri(Environment.GetEnvironmentVariable(FeedSetting) is { Length: > 0 } configured ? configured : DefaultFeedUrl);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        Feed feed;
        try
        {
            // Web serializer defaults read camelCase feed keys, and a JSON null body is treated as
            // an unreadable feed.
            feed = await http.GetFromJsonAsync<Feed>(feedUrl, JsonSerializerOptions.Web) ?? throw new IOException("the feed is empty");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException covers the 30-second client timeout, and all three read
            // failures become IOException so the CLI exits with 1.
            throw new IOException($"cannot read the update feed {feedUrl}: {ex.Message}");
        }

        var installed = InstalledVersion;
        // A check needs no root and no https, because nothing is downloaded or installed.
        if (options.CheckOnly)
        {
            output.WriteLine(UpdateTargetLogic.CheckIsUpToDate(installed, feed.LatestVersion, feed.ForcedVersion)
                ? $"melmera {installed} is up to date."
                : $"An update is available: {feed.ForcedVersion ?? feed.LatestVersion} (installed {installed}).");
            return 0;
        }

        var plan = UpdateTargetLogic.Resolve(installed, feed.LatestVersion, options.TargetVersion, feed.ForcedVersion, options.Force);
        if (plan.SkipInstall)
        {
            output.WriteLine(plan.SkipReason);
            return 0;
        }

        // Checked before anything is downloaded. IsRoot counts Windows as allowed.
        if (!IsRoot())
        {
            throw new IOException("installing an update needs root (run it with sudo).");
        }

        // The feed's SHA-256 is all that vouches for the package: a feed elsewhere than this machine comes over https.
        if (feedUrl.Scheme != Uri.UriSchemeHttps && !feedUrl.IsLoopback)
        {
            throw new IOException($"the update feed {feedUrl} must be https to install from it.");
        }

        // Any platform other than macOS looks for the "linux" package.
        var os = OperatingSystem.IsMacOS() ? "macos" : "linux";
        // X64 is named "amd64" in the feed; other architectures use the lowercased enum name, e.g.
        // Arm64 becomes "arm64". --arch overrides both.
        var architecture = options.Architecture ?? (RuntimeInformation.OSArchitecture == Architecture.X64 ? "amd64" : RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
        // Version, OS and architecture must match the feed strings exactly.
        var package = feed.Packages.FirstOrDefault(p => p.Version == plan.TargetVersion && p.Os == os && p.Architecture == architecture)
            ?? throw new IOException($"the feed has no {os}/{architecture} package of version {plan.TargetVersion}.");

        // A folder of root's own (mode 700), not a name others can predict and place first in the shared temp folder.
        var file = Path.Combine(Directory.CreateTempSubdirectory("melmera-update").FullName, Path.GetFileName(package.Url));
        // A relative package Url resolves against the feed's address, e.g. "pkg/melmera.deb" next
        // to feed.json; an absolute Url is used as given.
        await File.WriteAllBytesAsync(file, await http.GetByteArrayAsync(new Uri(feedUrl, package.Url)));
        // HashData gives uppercase hex, so the comparison ignores case to accept a lowercase
        // digest in the feed.
        var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(file)));
        if (!string.Equals(hash, package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(file);
            throw new IOException($"the downloaded package does not match the feed's SHA-256 ({hash.ToLowerInvariant()} != {package.Sha256}); not installed.");
        }

        output.WriteLine($"Installing melmera {plan.TargetVersion} ({architecture}){(plan.IsForcedPin ? ", the version the network requires" : string.Empty)}...");
        // The extension picks the installer; anything that is neither .deb nor .rpm goes to the
        // macOS installer with the root volume as its target.
        var (installer, args) = Path.GetExtension(file) switch
        {
            ".deb" => ("dpkg", new[] { "-i", file }),
            ".rpm" => ("rpm", new[] { "-U", "--force", file }),
            _ => ("installer", new[] { "-pkg", file, "-target", "/" }),
        };
        var info = new ProcessStartInfo(installer) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        using var process = Process.Start(info) ?? throw new IOException($"cannot start {installer}");
        // Both pipes are drained concurrently before the exit is awaited, so the installer cannot
        // block on a full stdout or stderr buffer.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        var log = await stdout + await stderr;
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            throw new IOException($"{installer} failed (exit {process.ExitCode}): {log.Trim()}");
        }

        output.WriteLine($"melmera {plan.TargetVersion} installed.");
        return 0;
    }

    /// <summary>
    /// The effective user id is read through native geteuid, using the macOS or Linux binding to
    /// match the platform.
    /// </summary>
    private static bool IsRoot() =>
        OperatingSystem.IsWindows() || (OperatingSystem.IsMacOS() ? MacNative.geteuid() == 0 : LinuxNative.geteuid() == 0);
}
