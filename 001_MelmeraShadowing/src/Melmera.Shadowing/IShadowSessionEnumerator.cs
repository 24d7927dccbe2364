namespace Melmera.Shadowing;

/// <summary>
/// Enumerates local WTS sessions available for shadowing.
/// </summary>
public interface IShadowSessionEnumerator
{
    bool IsSupported { get; }

    /// <summary>
    /// Each entry describes one local WTS session that may be offered for shadowing.
    /// </summary>
    IReadOnlyList<ShadowSessionInfo> EnumerateSessions();

    /// <summary>
    /// Resolves a WTS session id to its user and groups. Unknown sessions return false.
    /// </summary>
    bool TryResolveSessionUser(uint sessionId, out string userName, out IReadOnlySet<string> groups);
}
