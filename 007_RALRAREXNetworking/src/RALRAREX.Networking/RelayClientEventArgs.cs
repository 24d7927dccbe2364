namespace RALRAREX.Networking;

/// <summary>
/// Raised when the relay tells us a peer we reached through it is gone.
/// </summary>
public sealed class RelayPeerGoneEventArgs : System.EventArgs
{
    /// <summary>
    /// Init-only blocks reassigning the array, not writing into it. All handlers of one raise share
    /// these args, so one handler's edits reach the rest.
    /// </summary>
    public required byte[] PeerKeyHash { get; init; }
    public required RelayPeerGoneReason Reason { get; init; }
    public required RelayEndpoint RelayEndpoint { get; init; }
}

/// <summary>
/// Raised when the relay announces that it is restarting.
/// </summary>
public sealed class RelayRestartingEventArgs : System.EventArgs
{
    /// <summary>
    /// Both durations are in milliseconds.
    /// </summary>
    public required uint ReconnectAfterMs { get; init; }
    public required uint TryForMs { get; init; }
    public required RelayEndpoint RelayEndpoint { get; init; }
}

/// <summary>
/// Raised when the relay delivers a datagram from a peer.
/// </summary>
public sealed class RelayPayloadReceivedEventArgs : System.EventArgs
{
    public required byte[] SenderKeyHash { get; init; }

    /// <summary>
    /// Datagram bytes.
    /// </summary>
    public required byte[] Payload { get; init; }
    public required RelayEndpoint RelayEndpoint { get; init; }
}
