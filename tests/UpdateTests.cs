/*
 * Tests the CLI update command against a local update feed serving Debian packages built on the
 * fly with dpkg-deb. PackageFolder builds a package of a given version into a feed folder, Run
 * calls system tools, and UpdateAsync points the CLI at the feed through an environment variable.
 * The tests check an update, a corrupted package, an equal version with and without force, and the
 * network's update policy after login. Installed packages are removed in finally blocks.
 */
using System.Diagnostics;
using System.Net;
using Melmera.Stubs.UpdateFeed;
using RALRAREX.Logging.Logging;
using Xunit;

namespace Melmera.Tests;

/// <summary>
/// Shares the logger collection, so it never runs in parallel with other classes using the
/// process-wide Logger.Instance.
/// </summary>
[Collection("logger")]
public class UpdateTests
{
    /// <summary>A folder with a melmera .deb of <paramref name="version"/> that installs /usr/share/melmera/version.</summary>
    private static string PackageFolder(string version)
    {
        // The package tree and the feed folder are siblings under one temporary root, so the feed
        // holds only the built .deb.
        var root = Directory.CreateTempSubdirectory("melmera-update").FullName;
        var tree = Path.Combine(root, "pkg");
        Directory.CreateDirectory(Path.Combine(tree, "DEBIAN"));
        Directory.CreateDirectory(Path.Combine(tree, "usr", "share", "melmera"));
        File.WriteAllText(Path.Combine(tree, "DEBIAN", "control"), $"Package: melmera\nVersion: {version}\nArchitecture: all\nMaintainer: Melmera tests <tests@melmera.invalid>\nDescription: Melmera update test package\n");
        File.WriteAllText(Path.Combine(tree, "usr", "share", "melmera", "version"), version);
        var feed = Path.Combine(root, "feed");
        Directory.CreateDirectory(feed);
        // The file name uses amd64 on x64 and arm64 otherwise, although the control file declares
        // Architecture: all.
        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64 ? "amd64" : "arm64";
        Run("dpkg-deb", "--build", tree, Path.Combine(feed, $"melmera_{version}_{arch}.deb"));
        return feed;
    }

    /// <summary>
    /// Returns standard output followed by standard error; the exit code is not checked, so callers
    /// judge by the text or by later dpkg queries.
    /// </summary>
    private static string Run(params string[] command)
    {
        var info = new ProcessStartInfo(command[0]) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in command[1..])
        {
            info.ArgumentList.Add(arg);
        }

        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static async Task<(int Code, string Output)> UpdateAsync(UpdateFeedServer feed, params string[] args)
    {
        // The variable is process-wide, so each call simply replaces the feed URL set by the one
        // before.
        Environment.SetEnvironmentVariable("MELMERA_UPDATE_FEED", feed.FeedUrl);
        var output = new StringWriter();
        // The same writer gets both output and error text, so assertions see everything the
        // command printed.
        var code = await Melmera.Cli.Program.RunAsync(["update", .. args], output, output);
        return (code, output.ToString());
    }

    [Fact]
    public async Task UpdateChecksInstallsAndRefusesACorruptPackage()
    {
        var folder = PackageFolder("1.2.0");
        try
        {
            await using (var feed = await UpdateFeedServer.StartAsync(IPAddress.Loopback, DaemonTestHost.FreeTcpPort(), folder))
            {
                // --check only reports; installation happens in the next call.
                Assert.Contains("An update is available: 1.2.0", (await UpdateAsync(feed, "--check")).Output);
                var install = await UpdateAsync(feed);
                Assert.True(install.Code == 0, install.Output);
                Assert.Contains("Version: 1.2.0", Run("dpkg", "-s", "melmera"));
            }

            Run("dpkg", "-r", "melmera");
            // This first append happens before the feed starts.
            File.AppendAllText(Directory.GetFiles(folder, "*.deb")[0], "corrupted");
            await using (var feed = await UpdateFeedServer.StartAsync(IPAddress.Loopback, DaemonTestHost.FreeTcpPort(), folder))
            {
                // This append happens after the feed has started, so the served file no longer
                // matches what was published; the update exits with 1, names SHA-256, and the
                // package is not left installed.
                File.AppendAllText(Directory.GetFiles(folder, "*.deb")[0], "after the feed was published");
                var refused = await UpdateAsync(feed);
                Assert.Equal(1, refused.Code);
                Assert.Contains("SHA-256", refused.Output);
                Assert.DoesNotContain("install ok installed", Run("dpkg", "-s", "melmera"));
            }
        }
        finally
        {
            Run("dpkg", "-r", "melmera");
        }
    }

    [Fact]
    public async Task AnEqualVersionIsUpToDateUnlessForced()
    {
        // The feed offers exactly the installed version, formatted with three components.
        var folder = PackageFolder(Melmera.Cli.UpdateCommand.InstalledVersion.ToString(3));
        try
        {
            await using var feed = await UpdateFeedServer.StartAsync(IPAddress.Loopback, DaemonTestHost.FreeTcpPort(), folder);
            Assert.Contains("is up to date", (await UpdateAsync(feed, "--check")).Output);
            Assert.Contains("Already up to date", (await UpdateAsync(feed)).Output);
            // --force installs even though the versions are equal.
            Assert.Equal(0, (await UpdateAsync(feed, "--force")).Code);
            Assert.Contains("install ok installed", Run("dpkg", "-s", "melmera"));
        }
        finally
        {
            Run("dpkg", "-r", "melmera");
        }
    }

    [Fact]
    public async Task TheNetworksUpdatePolicyReachesTheUpdater()
    {
        await using var bed = await MeshTestBed.StartAsync();
        // A random suffix from 1000 to 9998 keeps the daemon's name distinct between runs.
        await using var daemon = await DaemonTestHost.StartAsync(bed.DaemonArgs("mupd" + Random.Shared.Next(1000, 9999)));
        var login = await daemon.SendAsync(new { command = "login_with_auth_key", authKey = "mk-home-ada" });

        // The seed's network turns automatic updates off: the OS update timer is disabled (or its failure logged).
        Assert.False(login.GetProperty("status").GetProperty("autoUpdateEnabled").GetBoolean());
        // Either path on the OS side, disabling the timer or failing to, leaves a diagnostic
        // record that mentions melmera-update.timer.
        Assert.Contains(Logger.Instance.DequeueAllDiagnosticsLogs(), record => record.Message?.Contains("melmera-update.timer") == true);
    }
}
