namespace Melmera.Shadowing;

/// <summary>
/// What the low-level hook should do with a shadow key event.
/// </summary>
public enum HookKeyDecision
{
    /// <summary>Let the key reach the local desktop unchanged.</summary>
    PassThrough = 0,

    /// <summary>Forward the key to the shadow session instead of the local foreground.</summary>
    Forward = 1,
}
