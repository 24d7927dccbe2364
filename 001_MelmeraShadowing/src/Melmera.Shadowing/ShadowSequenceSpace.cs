namespace Melmera.Shadowing;

/// <summary>
/// Separate sequence-number spaces that must never collide.
/// </summary>
public enum ShadowSequenceSpace
{
    /// <summary>
    /// Clipboard numbering starts at ClipboardTransferLimits.SequenceBase, which keeps it apart
    /// from the other spaces.
    /// </summary>
    KeyedInput,
    Clipboard,
    File,
}
