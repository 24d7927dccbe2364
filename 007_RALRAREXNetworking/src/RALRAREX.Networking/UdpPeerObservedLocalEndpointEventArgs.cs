using System.Net;

namespace RALRAREX.Networking;

public sealed class UdpPeerObservedLocalEndpointEventArgs : EventArgs
{
    /// <summary>
    /// This type keeps the array reference as given and never copies it.
    /// </summary>
    public required byte[] PeerPublicKey { get; init; }
    public required IPEndPoint ObservedLocalEndpoint { get; init; }
}

/// <summary>
/// Snapshot of a peer's direct UDP path: whether an endpoint is active, which one, and the last round-trip time.
/// </summary>
public sealed record UdpPeerStatus(
    bool HasActiveEndpoint,
    IPEndPoint? ActiveEndpoint,
    double LastRttMs);
