using System.Collections.Generic;

namespace Melmera.Daemon.Shadowing;

/// <summary>Starts the shadowing host program in a desktop session (on Windows, as that session's user).</summary>
internal interface IShadowHostLauncher
{
    bool TryLaunchHost(uint targetSessionId, string executablePath, string arguments, out int processId);
}

/// <summary>The local desktop sessions a viewer may shadow, and who is logged in to each.</summary>
internal interface IShadowSessionResolver
{
    bool IsSupported { get; }

    IReadOnlyList<ResolvedShadowSession> EnumerateSessions();

    bool TryResolveSessionUser(uint sessionId, out string userName, out IReadOnlySet<string> groupNames);
}
