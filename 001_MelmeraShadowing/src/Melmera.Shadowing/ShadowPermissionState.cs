namespace Melmera.Shadowing;

/// <summary>
/// Viewer-visible capture permission state.
/// </summary>
public enum ShadowPermissionState
{
    /// <summary>Desktop capture does not use this gate.</summary>
    NotApplicable = 0,

    NotDetermined = 1,

    /// <summary>Prompt is visible.</summary>
    Prompting = 2,

    Granted = 3,

    /// <summary>
    /// Denied is a refusal with no earlier grant, unlike Revoked.
    /// </summary>
    Denied = 4,

    /// <summary>Permission was granted and then withdrawn.</summary>
    Revoked = 5,
}
