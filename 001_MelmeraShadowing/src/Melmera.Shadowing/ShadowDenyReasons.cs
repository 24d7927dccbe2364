namespace Melmera.Shadowing;

/// <summary>
/// Known StartShadowDenied <c>Reason</c> strings.
/// </summary>
public static class ShadowDenyReasons
{
    /// <summary>
    /// These are wire strings, so changing the spelling of one breaks peers that match the existing
    /// text.
    /// </summary>
    public const string Acl = "acl";
    public const string Policy = "policy";
    public const string SessionNotAllowed = "session_not_allowed";
    public const string ConsentDenied = "consent_denied";
    public const string ConsentTimeout = "consent_timeout";
    public const string NoSession = "no_session";
    public const string SpawnFailed = "spawn_failed";

    /// <summary>Host or target does not implement this capability.</summary>
    public const string Unsupported = "unsupported";
}
