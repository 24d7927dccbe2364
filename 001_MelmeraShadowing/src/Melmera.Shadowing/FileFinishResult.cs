namespace Melmera.Shadowing;

/// <summary>
/// Outcome of finishing an inbound file transfer.
/// </summary>
public enum FileFinishResult
{
    /// <summary>
    /// Numeric values are explicit, so reordering members keeps each number stable.
    /// </summary>
    Complete = 0,
    HashMismatch = 1,
    IoError = 2,
}
