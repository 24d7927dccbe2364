namespace Melmera.Shadowing;

/// <summary>
/// Shadow-session file-copy state.
/// </summary>
public enum FileTransferState
{
    /// <summary>
    /// Explicit values keep each state's number stable if members are reordered.
    /// </summary>
    Offered = 0,
    Sending = 1,
    Complete = 2,
    Failed = 3,
    Cancelled = 4,
}
