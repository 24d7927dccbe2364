/*
 * Fallback shadowing implementations for hosts without session support: launching always fails
 * with process id 0, and the resolver reports itself unsupported, lists no sessions and never
 * resolves a user.
 */
using System.Collections.Generic;

namespace Melmera.Daemon.Shadowing;

internal sealed class UnsupportedShadowHostLauncher : IShadowHostLauncher
{
    public bool TryLaunchHost(uint targetSessionId, string executablePath, string arguments, out int processId)
    {
        processId = 0;
        return false;
    }
}

internal sealed record ResolvedShadowSession(
    uint SessionId,
    string SessionType,
    string UserName,
    string State);

internal sealed class UnsupportedShadowSessionResolver : IShadowSessionResolver
{
    public bool IsSupported => false;

    public IReadOnlyList<ResolvedShadowSession> EnumerateSessions() => [];

    /// <summary>
    /// On failure the out values are still set, to an empty name and an empty group set.
    /// </summary>
    public bool TryResolveSessionUser(uint sessionId, out string userName, out IReadOnlySet<string> groupNames)
    {
        userName = string.Empty;
        groupNames = new HashSet<string>();
        return false;
    }
}
