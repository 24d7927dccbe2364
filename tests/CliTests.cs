/*
 * Runs the melmera command line in-process against a test daemon and checks its exit codes and
 * printed text. It then tests the ACL query evaluator and the ping summary directly. RunAsync
 * always passes an IPC port, so each call reaches the daemon the test started, or nothing if no
 * daemon listens on that port.
 */
using System.Text.Json;
using Melmera.Cli;
using Xunit;

namespace Melmera.Tests;

public class CliTests
{
    /// <summary>
    /// Stdout and stderr share one writer, so Output holds error text as well as normal text.
    /// </summary>
    private static async Task<(int Code, string Output)> RunAsync(int port, params string[] args)
    {
        var output = new StringWriter();
        var code = await Melmera.Cli.Program.RunAsync(["--ipc-port", port.ToString(), .. args], output, output);
        return (code, output.ToString());
    }

    [Fact]
    public async Task CommandsDriveTheDaemonAndReportItsErrors()
    {
        await using var bed = await MeshTestBed.StartAsync();
        await using var daemon = await DaemonTestHost.StartAsync(bed.DaemonArgs("mcli" + Random.Shared.Next(1000, 9999)));
        var port = daemon.Port;

        Assert.Equal(0, (await RunAsync(port, "login", "--auth-key", "mk-home-ada")).Code);
        var status = await RunAsync(port, "status");
        Assert.Contains("network:    net-home", status.Output);
        Assert.Contains("address:    100.80.0.1", status.Output);
        Assert.Contains("net-lab", (await RunAsync(port, "networks")).Output);
        Assert.Contains("accept members", (await RunAsync(port, "acls")).Output);
        Assert.Contains("allowed: rule 'members'", (await RunAsync(port, "acls", "100.80.0.1", "100.80.0.1", "22/tcp")).Output);
        Assert.Contains("relay 127.0.0.1", (await RunAsync(port, "telemetry")).Output);
        // No other member has joined, so the JSON peer list is empty.
        Assert.Equal("[]", (await RunAsync(port, "peers", "--json")).Output.Trim());
        // Only the printed error code is checked here, not the exit code.
        Assert.Contains("peer_not_found", (await RunAsync(port, "ping", "nobody", "-c", "1")).Output);

        Assert.Equal(0, (await RunAsync(port, "stop")).Code);
        // With the daemon stopped, ping exits with 3 and tells the user to run melmera start.
        var stopped = await RunAsync(port, "ping", "100.80.0.9");
        Assert.Equal(3, stopped.Code);
        Assert.Contains("melmera start", stopped.Output);
        Assert.Equal(0, (await RunAsync(port, "start")).Code);

        // Nothing listens on a fresh free port, so the connection fails and the command exits with
        // 1.
        Assert.Equal(1, (await RunAsync(DaemonTestHost.FreeTcpPort(), "status")).Code);
    }

    [Fact]
    public async Task BadArgumentsAreRefused()
    {
        // Port 1 has no daemon, and a failed connection gives 1, so 2 shows the arguments are
        // refused before anything is sent.
        Assert.Equal(2, (await RunAsync(1, "fly")).Code);
        Assert.Equal(2, (await RunAsync(1, "configure", "--debug-logs", "maybe")).Code);
        Assert.Equal(2, (await RunAsync(1, "shadow", "start", "peer", "notanumber")).Code);
        Assert.Equal(2, (await RunAsync(1, "switch")).Code);
    }

    [Fact]
    public void AclQueryAcceptsDeniesAndFallsThrough()
    {
        var rules = JsonSerializer.Deserialize<List<Melmera.Daemon.AclRuleJsonModel>>("""
            [
              { "name": "no-ssh", "source": ["tag:guest"], "destination": ["*"], "ports": ["22"], "protocol": ["tcp"], "action": "deny" },
              { "name": "web", "source": ["*"], "destination": ["ip:100.80.0.0/16"], "ports": ["80-443"], "protocol": ["tcp"], "action": "accept" }
            ]
            """)!;
        var parsed = AclQueryEvaluator.ParseRules(rules);
        var guest = new Melmera.Daemon.ParsedAclIdentity("c-1", "100.80.0.5", new HashSet<string> { "guest" });
        var server = new Melmera.Daemon.ParsedAclIdentity("c-2", "100.80.0.6", new HashSet<string>());

        Assert.True(AclQueryEvaluator.Evaluate(parsed, guest, server, AclQueryEvaluator.ParseCandidate("443/tcp")!).Allowed);
        var denied = AclQueryEvaluator.Evaluate(parsed, guest, server, AclQueryEvaluator.ParseCandidate("22/tcp")!);
        Assert.False(denied.Allowed);
        Assert.Equal("no-ssh", denied.MatchedRuleLabel);
        // 53/udp fits neither rule, so the answer is a deny with reason no_match.
        var none = AclQueryEvaluator.Evaluate(parsed, guest, server, AclQueryEvaluator.ParseCandidate("53/udp")!);
        Assert.False(none.Allowed);
        Assert.Equal("no_match", none.EvaluationReason);
        Assert.Null(AclQueryEvaluator.ParseCandidate("http/tcp"));
    }

    [Fact]
    public void PingSummaryCountsDirectRelayedAndLostReplies()
    {
        // The timeout is counted on its own; the average, (2 + 4) / 2 = 3 ms, uses only the two
        // replies. DisplayName keeps member2 even though the second reply carries none.
        var summary = new PingSummary(new PingTarget("100.80.0.2", "peer", "100.80.0.2"));
        summary.RecordSuccess(new Melmera.Daemon.DaemonPingSnapshot { TransportKind = "p2p", RoundTripTimeMilliseconds = 2, DisplayName = "member2" });
        summary.RecordSuccess(new Melmera.Daemon.DaemonPingSnapshot { TransportKind = "relay", RoundTripTimeMilliseconds = 4 });
        summary.RecordTimeout();
        Assert.Equal((1, 1, 1), (summary.P2pCount, summary.RelayCount, summary.TimeoutCount));
        Assert.Equal("3 ms", summary.GetAverageRoundTripTimeText());
        Assert.Equal("member2", summary.DisplayName);
    }
}
