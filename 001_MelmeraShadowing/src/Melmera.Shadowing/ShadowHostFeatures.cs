namespace Melmera.Shadowing;

/// <summary>
/// StreamHello advertisement tokens.
/// </summary>
public static class ShadowHostFeatures
{
    /// <summary>The operator can switch the stream between attached monitors.</summary>
    public const string Monitors = "monitors";

    /// <summary>The host accepts stream-preference updates.</summary>
    public const string Preferences = "prefs";

    /// <summary>The host accepts shadow-session chat.</summary>
    public const string Chat = "chat";

    /// <summary>Lock-key state is supported.</summary>
    public const string LockKeys = "lockkeys";

    /// <summary>The host accepts shadow-session file transfers.</summary>
    public const string Files = "files";

    /// <summary>Captured session audio is streamed.</summary>
    public const string Audio = "audio";
}
