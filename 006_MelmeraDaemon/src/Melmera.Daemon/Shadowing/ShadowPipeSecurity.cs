using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Melmera.Daemon.Shadowing;

/// <summary>Who may open the shadowing pipes (Windows ACLs), and which process did.</summary>
[SupportedOSPlatform("windows")]
internal static class ShadowPipeSecurity
{
    /// <summary>The host pipe: SYSTEM, and the interactive user the host program runs as.</summary>
    public static PipeSecurity ForHostPipe() => Build(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null));

    /// <summary>The view pipe: SYSTEM, and the user who asked for the session.</summary>
    public static PipeSecurity ForViewerPipe(string viewerSid) => Build(new SecurityIdentifier(viewerSid));

    /// <summary>The process id at the other end of a connected pipe, or 0.</summary>
    public static int TryGetClientProcessId(SafePipeHandle handle) =>
        GetNamedPipeClientProcessId(handle, out var processId) ? (int)processId : 0;

    private static PipeSecurity Build(SecurityIdentifier client)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(client, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
}
