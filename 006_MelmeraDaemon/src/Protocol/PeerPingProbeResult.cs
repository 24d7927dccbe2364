using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Daemon.Protocol;

/// <summary>
/// Reachability outcome for a peer: either a round-trip time over the
/// transport it was measured on, or a failure with its error text.
/// </summary>
internal sealed class PeerPingProbeResult
{
    public bool Success { get; init; }
    public string TransportKind { get; init; } = string.Empty;
    public string TransportEndpoint { get; init; } = string.Empty;
    public double RoundTripTimeMilliseconds { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Error is never set here, so it stays null on success.
    /// </summary>
    public static PeerPingProbeResult Reachable(
        string transportKind,
        string transportEndpoint,
        double roundTripTimeMilliseconds)
        => new()
        {
            Success = true,
            TransportKind = transportKind,
            TransportEndpoint = transportEndpoint,
            RoundTripTimeMilliseconds = roundTripTimeMilliseconds,
        };

    /// <summary>
    /// A failure leaves TransportKind and TransportEndpoint empty and the round-trip time at zero,
    /// so check Success before reading them.
    /// </summary>
    public static PeerPingProbeResult TimedOut(string error)
        => new()
        {
            Success = false,
            Error = error,
        };
}
