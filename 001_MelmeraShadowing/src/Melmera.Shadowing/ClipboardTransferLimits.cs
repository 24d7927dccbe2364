namespace Melmera.Shadowing;

/// <summary>
/// Limits for clipboard text transfers over the shadow wire.
/// </summary>
public static class ClipboardTransferLimits
{
    /// <summary>Largest clipboard text transfer, in bytes.</summary>
    public const int MaxTransferBytes = 1_048_576;

    /// <summary>Most chunks one clipboard transfer may use.</summary>
    public const int MaxChunks = 32;

    /// <summary>Idle time after which an incomplete transfer is dropped.</summary>
    public const int StaleTransferMs = 10000;

    /// <summary>First sequence number of the clipboard sequence space.</summary>
    public const uint SequenceBase = 0x8000_0000u;

    /// <summary>Base resend interval for an unacknowledged chunk.</summary>
    public const int MinRetransmitMs = 250;

    /// <summary>Upper bound for chunk resend backoff.</summary>
    public const int MaxRetransmitMs = 2000;

    /// <summary>Chunks in flight per transfer.</summary>
    public const int SendWindow = 3;
}
