namespace Melmera.Shadowing;

/// <summary>
/// Capture-backend byte carried on host status replies.
/// </summary>
public static class ShadowCaptureBackends
{
    /// <summary>Unknown or legacy host.</summary>
    public const byte Unknown = 0;

    /// <summary>DXGI Desktop Duplication — real interactive screen pixels.</summary>
    public const byte Dxgi = 1;

    /// <summary>GDI BitBlt from the interactive session.</summary>
    public const byte BitBlt = 2;

    /// <summary>Built-in placeholder only; capture backend unavailable.</summary>
    public const byte Placeholder = 3;
}
