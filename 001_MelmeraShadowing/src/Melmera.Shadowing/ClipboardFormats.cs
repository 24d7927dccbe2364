namespace Melmera.Shadowing;

/// <summary>
/// ClipboardData.Format values for <see cref="ShadowMessageType.ClipboardData"/>.
/// </summary>
public static class ClipboardFormats
{
    /// <summary>
    /// UTF-8 text payload.
    /// </summary>
    public const byte Utf8Text = 1;
}
