namespace Melmera.Shadowing;

/// <summary>
/// Fixed parameters for the shadow stream.
/// </summary>
public static class ShadowStreamProtocol
{
    /// <summary>Default chunk size.</summary>
    public const int DefaultShardLenBytes = 16_384;

    /// <summary>Schema version on StreamHello / StreamConfig.</summary>
    public const int Version = 1;
}
