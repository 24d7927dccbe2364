namespace Melmera.Daemon;

internal sealed partial class TapClientController
{
    public Task<DaemonCommandResult> ShadowListSessionsAsync(string target, CancellationToken cancellationToken) => Unavailable("shadow_list_sessions");

    public Task<DaemonCommandResult> ShadowStartAsync(string target, uint targetSessionId, bool wantControl, string captureAlgorithm, string? callerSid, CancellationToken cancellationToken) => Unavailable("shadow_start");

    public Task<DaemonCommandResult> ShadowStopAsync(ulong shadowSessionId, CancellationToken cancellationToken) => Unavailable("shadow_stop");
}
