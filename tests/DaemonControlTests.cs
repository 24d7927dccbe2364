/*
 * Tests a bare daemon with no control plane: status, the debug-log setting, stop and start, the
 * node secret's file mode and recovery, and the IPC processor's refusals of malformed requests.
 */
using Xunit;

namespace Melmera.Tests;

public class DaemonControlTests
{
    [Fact]
    public async Task DaemonAnswersStatusAndStopsAndStarts()
    {
        // No extra arguments are given, so this daemon has no control plane but still answers over
        // IPC.
        await using var daemon = await DaemonTestHost.StartAsync();

        var status = await daemon.SendAsync(new { command = "get_status" });
        Assert.True(status.GetProperty("success").GetBoolean());
        Assert.True(status.GetProperty("status").GetProperty("wantRunning").GetBoolean());

        // configure turns debug logging on and off; without a setting it reports the current one.
        Assert.Equal("Debug logs enabled.", (await daemon.SendAsync(new { command = "configure", debugLogs = true })).GetProperty("message").GetString());
        Assert.Equal("Debug logs enabled.", (await daemon.SendAsync(new { command = "configure" })).GetProperty("message").GetString());
        Assert.Equal("Debug logs disabled.", (await daemon.SendAsync(new { command = "configure", debugLogs = false })).GetProperty("message").GetString());

        // After stop, commands that need the data plane are refused with daemon_stopped until
        // start is sent.
        Assert.True((await daemon.SendAsync(new { command = "stop" })).GetProperty("success").GetBoolean());
        var refused = await daemon.SendAsync(new { command = "ping", target = "100.64.0.2" });
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Equal("daemon_stopped", refused.GetProperty("code").GetString());

        var started = await daemon.SendAsync(new { command = "start" });
        Assert.True(started.GetProperty("status").GetProperty("wantRunning").GetBoolean());
        // The node secret is readable and writable by its owner only (mode 0600).
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(daemon.Folder, "node.secret")));
    }

    [Fact]
    public void AnUnreadableNodeSecretIsKeptWhenANewOneIsMade()
    {
        // A node secret in a format this host cannot open is moved aside to a
        // node.secret.*.unreadable file, and a fresh secret is written in its place.
        var folder = Directory.CreateTempSubdirectory("melmerad-secret").FullName;
        var path = Path.Combine(folder, "node.secret");
        const string sealedOnWindows = "{\"Version\":1,\"Encryption\":\"dpapi-machine\",\"PayloadBase64\":\"AAAA\"}";
        File.WriteAllText(path, sealedOnWindows);

        TAPClient.NodeSecretStore.LoadOrCreate(path, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);

        Assert.NotEqual(sealedOnWindows, File.ReadAllText(path));
        Assert.Contains(Directory.GetFiles(folder, "node.secret.*.unreadable"), kept => File.ReadAllText(kept) == sealedOnWindows);
    }

    [Fact]
    public async Task ProcessorRefusesBadRequests()
    {
        await using var daemon = await DaemonTestHost.StartAsync();

        // An empty string sends a bare newline, which is an empty request.
        Assert.Equal("Empty request.", (await daemon.SendRawAsync("")).GetProperty("error").GetString());
        Assert.Equal("Invalid JSON request.", (await daemon.SendRawAsync("{not json")).GetProperty("error").GetString());
        Assert.Equal("Unknown command 'fly'.", (await daemon.SendAsync(new { command = "fly" })).GetProperty("error").GetString());
        // A command of 70,000 characters makes the line longer than the daemon's limit, so it is
        // refused before the command is looked up.
        var huge = await daemon.SendRawAsync("{\"command\":\"" + new string('x', 70_000) + "\"}");
        Assert.Equal("Request exceeds the maximum allowed size.", huge.GetProperty("error").GetString());
    }
}
