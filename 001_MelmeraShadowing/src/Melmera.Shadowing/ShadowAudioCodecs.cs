namespace Melmera.Shadowing;

/// <summary>
/// Per-frame audio codec bytes for <see cref="ShadowMessageType.AudioFrame"/>.
/// </summary>
public static class ShadowAudioCodecs
{
    /// <summary>
    /// IMA ADPCM.
    /// </summary>
    public const byte ImaAdpcm = 1;
}
