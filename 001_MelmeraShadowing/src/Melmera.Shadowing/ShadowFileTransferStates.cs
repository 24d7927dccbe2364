namespace Melmera.Shadowing;

/// <summary>
/// Wire <c>State</c> values on <see cref="ShadowMessageType.FileTransferStatus"/>.
/// </summary>
public static class ShadowFileTransferStates
{
    /// <summary>
    /// Lowercase wire strings; Failed is paired with a ShadowFileTransferReasons value.
    /// </summary>
    public const string Accepted = "accepted";
    public const string Rejected = "rejected";
    public const string Complete = "complete";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
}
