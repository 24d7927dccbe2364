namespace Melmera.Shadowing;

/// <summary>
/// A local display side effect of a hotkey, recognised before forwarding and never
/// translated into remote keydowns.
/// </summary>
public enum ShadowLocalHotkeyAction
{
    /// <summary>The key is ordinary shadow input and carries no local display side effect.</summary>
    None = 0,

    /// <summary>Toggle between boxed and full-screen presentation.</summary>
    ToggleFullScreen = 1,

    /// <summary>Show the navigation toolbar.</summary>
    RevealToolbar = 2,
}
