using Microsoft.Extensions.Logging;
using MelmeraDaemon;

namespace Melmera.Daemon;

internal sealed partial class TapClientController
{
    public TapClientController(DaemonRuntimeState state, NetworkDataPlaneManager dataPlane, ILogger<TapClientController> logger)
    {
        this.state = state;
        this.dataPlane = dataPlane;
        this.logger = logger;
    }

    private string ClientId => string.Empty;

    private bool IsRegistered => false;

    private static void CompleteStatus(DaemonStatusSnapshot status)
    {
    }

    private static void CompleteTelemetry(DaemonTelemetrySnapshot telemetry)
    {
    }

    private static Task BringDataPlaneUpAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task<DaemonCommandResult> GetAclsAsync(CancellationToken cancellationToken) => Unavailable("get_acls");

    public Task<DaemonCommandResult> PingAsync(string target, int timeoutMilliseconds, CancellationToken cancellationToken) => Unavailable("ping");

    public Task<DaemonCommandResult> LoginViaLinkAsync(CancellationToken cancellationToken) => Unavailable("login_via_link");

    public Task<DaemonCommandResult> LoginWithAuthKeyAsync(string authKey, string? networkId, CancellationToken cancellationToken) => Unavailable("login_with_auth_key");

    public Task<DaemonCommandResult> LogoutAsync(CancellationToken cancellationToken) => Unavailable("logout");

    public Task<DaemonCommandResult> ListUserNetworksAsync(CancellationToken cancellationToken) => Unavailable("list_user_networks");

    public Task<DaemonCommandResult> SwapNetworkAsync(string networkId, CancellationToken cancellationToken) => Unavailable("swap_network");

    public Task<DaemonCommandResult> ShadowListSessionsAsync(string target, CancellationToken cancellationToken) => Unavailable("shadow_list_sessions");

    public Task<DaemonCommandResult> ShadowStartAsync(string target, uint targetSessionId, bool wantControl, string captureAlgorithm, string? callerSid, CancellationToken cancellationToken) => Unavailable("shadow_start");

    public Task<DaemonCommandResult> ShadowStopAsync(ulong shadowSessionId, CancellationToken cancellationToken) => Unavailable("shadow_stop");

    public Task<DaemonCommandResult> ExitPointAdvertiseAsync(bool enabled, CancellationToken cancellationToken) => Unavailable("exit_point_advertise");

    public Task<DaemonCommandResult> ExitPointUseAsync(string target, CancellationToken cancellationToken) => Unavailable("exit_point_use");

    public Task<DaemonCommandResult> ExitPointOffAsync(CancellationToken cancellationToken) => Unavailable("exit_point_off");
}
