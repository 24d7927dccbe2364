/*
 * Declares the command-line option records, a stop exception, a per-target ping tally and a
 * JSON-bound login record. A PingSummary is seeded from a PingTarget's display name and IP. Each
 * later RecordSuccess or RecordTimeout call updates its counters, and GetAverageRoundTripTimeText
 * reads them. DaemonLoginSnapshot maps each property to a camelCase JSON name through attributes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Melmera.Cli;
using Melmera.Daemon;

internal sealed class DaemonStoppedException : Exception
{
    public DaemonStoppedException(string message)
        : base(message)
    {
    }
}

internal sealed record PingOptions(
    string Target,
    bool PingAll,
    bool RepeatIndefinitely,
    int Count,
    bool OnlyResults,
    int TimeoutMilliseconds,
    bool UntilDirect);

internal sealed record PingTarget(string RequestTarget, string DisplayTarget, string AssignedIp);

internal sealed record PeersListOptions(bool JsonOutput, bool IncludeStatuses);

internal sealed record AclsOptions(bool JsonOutput, string? Query);

internal sealed record ConfigureOptions(bool DebugLogsEnabled);

internal sealed record UpdateOptions(bool CheckOnly, bool Force, string? TargetVersion, string? Architecture);

internal sealed record ExitPointUseOptions(string Target, bool AllowLanFlagSeen);

internal sealed class PingSummary
{
    public PingSummary(PingTarget target)
    {
        DisplayName = target.DisplayTarget;
        AssignedIp = target.AssignedIp;
    }

    public string DisplayName { get; private set; }

    public string AssignedIp { get; private set; }

    public int TimeoutCount { get; private set; }

    public int P2pCount { get; private set; }

    public int RelayCount { get; private set; }

    private int SuccessCount { get; set; }

    private double TotalRoundTripTimeMilliseconds { get; set; }

    public void RecordSuccess(DaemonPingSnapshot ping)
    {
        // Non-blank values from a reply replace those taken from the PingTarget, so the summary
        // shows the latest name and IP reported. Blank values keep the earlier ones.
        if (!string.IsNullOrWhiteSpace(ping.DisplayName))
        {
            DisplayName = ping.DisplayName;
        }

        if (!string.IsNullOrWhiteSpace(ping.AssignedIp))
        {
            AssignedIp = ping.AssignedIp;
        }

        // Any transport kind other than "p2p" (case-insensitive), including null or empty, is
        // counted as relay.
        if (string.Equals(ping.TransportKind, "p2p", StringComparison.OrdinalIgnoreCase))
        {
            P2pCount++;
        }
        else
        {
            RelayCount++;
        }

        SuccessCount++;
        // Negative round-trip times are clamped to 0. Timeouts add nothing here, so the average
        // covers successful pings only.
        TotalRoundTripTimeMilliseconds += Math.Max(0, ping.RoundTripTimeMilliseconds);
    }

    public void RecordTimeout()
    {
        TimeoutCount++;
    }

    public string GetAverageRoundTripTimeText()
    {
        // The zero check avoids dividing by zero and yields "n/a". Example: successes of 10 and
        // 15.5 ms give 25.5 / 2 = "12.75 ms", and a 10 ms total over 3 pings gives "3.33 ms" under
        // the 0.## format.
        return SuccessCount == 0
            ? "n/a"
            : $"{TotalRoundTripTimeMilliseconds / SuccessCount:0.##} ms";
    }
}

internal sealed class DaemonLoginSnapshot
{
    /// <summary>
    /// The string properties default to empty, so a missing JSON field leaves "" rather than null.
    /// ExpiresAtUtc stays null when absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("expiresAtUtc")]
    public DateTimeOffset? ExpiresAtUtc { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("loginUrl")]
    public string LoginUrl { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("loginCode")]
    public string LoginCode { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("networkId")]
    public string NetworkId { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("networkName")]
    public string NetworkName { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("nameInNetwork")]
    public string NameInNetwork { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("userEmail")]
    public string UserEmail { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("userDisplayName")]
    public string UserDisplayName { get; set; } = string.Empty;
}
