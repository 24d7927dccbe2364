namespace Melmera.Shadowing;

/// <summary>
/// Negotiated host → viewer wire shape after StreamHello.
/// </summary>
public enum ShadowStreamMode
{
    /// <summary>
    /// Tiles is zero, so a default-initialised mode means tiles.
    /// </summary>
    Tiles = 0,
    Video = 1,
}
