namespace Melmera.Shadowing;

/// <summary>
/// How the next video frame's pacing is shaped.
/// </summary>
public enum ShadowContentMode
{
    /// <summary>Low frame rate; keeps idle sessions cheap on the wire.</summary>
    Static = 0,

    /// <summary>Faster pacing while activity is observed.</summary>
    Motion = 1,
}
