using System.Net;

namespace RALRAREX.Networking;

/// <summary>
/// Event data for a payload received from a peer node over UDP.
/// </summary>
public sealed class UdpNodePayloadReceivedEventArgs : EventArgs
{
    /// <summary>Public key bytes of the sender.</summary>
    public required byte[] SenderPublicKey { get; init; }

    /// <summary>Payload bytes.</summary>
    public required ReadOnlyMemory<byte> Payload { get; init; }

    /// <summary>UDP endpoint from which the datagram arrived.</summary>
    public required IPEndPoint RemoteEndpoint { get; init; }
}
