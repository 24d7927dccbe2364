namespace Melmera.Shadowing;

/// <summary>
/// Wire codec byte for the video stream.
/// </summary>
public enum ShadowVideoCodec : byte
{
    /// <summary>No codec.</summary>
    None = 0,
    /// <summary>
    /// These byte values go on the wire; None, which is zero, is the default.
    /// </summary>
    Vp9 = 1,
    H264 = 2,
    Hevc = 3,
    Av1 = 4,
}
