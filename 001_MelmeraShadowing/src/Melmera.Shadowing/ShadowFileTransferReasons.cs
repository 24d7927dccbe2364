namespace Melmera.Shadowing;

/// <summary>
/// Failure strings for <see cref="ShadowMessageType.FileTransferStatus"/> with <see cref="ShadowFileTransferStates.Failed"/>.
/// </summary>
public static class ShadowFileTransferReasons
{
    /// <summary>
    /// Each is sent as the reason alongside the Failed state; the values are wire text, so their
    /// spelling must stay fixed for peers.
    /// </summary>
    public const string TooLarge = "too_large";
    public const string NoWritableFolder = "no_writable_folder";
    public const string NoSpace = "no_space";
    /// <summary>
    /// HashMismatch and IoError correspond to the FileFinishResult outcomes of finishing an inbound
    /// transfer.
    /// </summary>
    public const string HashMismatch = "hash_mismatch";
    public const string IoError = "io_error";
    public const string SessionEnded = "session_ended";

    /// <summary>Stop control or an explicit/timeout cancel.</summary>
    public const string Cancelled = "cancelled";

    /// <summary>File transfers are unavailable for this session type / build.</summary>
    public const string Unsupported = "unsupported";

    /// <summary>Too many transfers are running or waiting in one session.</summary>
    public const string SessionCap = "session_cap";

    /// <summary>The operator declined the file prompt.</summary>
    public const string Declined = "declined";

    /// <summary>The operator did not answer before the file prompt expired.</summary>
    public const string Timeout = "timeout";
}
