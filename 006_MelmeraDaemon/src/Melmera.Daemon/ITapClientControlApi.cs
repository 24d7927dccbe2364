/*
 * Defines the commands the control channel can run. Every method except GetStatus returns a
 * DaemonCommandResult, so success and failure share one shape; GetStatus returns its snapshot
 * directly. Every method except GetStatus and GetTelemetry is asynchronous and takes a
 * cancellation token.
 */
namespace Melmera.Daemon;

/// <summary>The daemon's commands, as the control channel (DaemonControlRequestProcessor) calls them.</summary>
internal interface ITapClientControlApi
{
    DaemonStatusSnapshot GetStatus();

    DaemonCommandResult GetTelemetry();

    Task<DaemonCommandResult> GetAclsAsync(CancellationToken cancellationToken);

    Task<DaemonCommandResult> ConfigureAsync(bool? debugLogs, CancellationToken cancellationToken);

    Task<DaemonCommandResult> StartAsync(CancellationToken cancellationToken);

    Task<DaemonCommandResult> StopAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes a plain int, so the request's optional timeout must be resolved before the call.
    /// </summary>
    Task<DaemonCommandResult> PingAsync(string target, int timeoutMilliseconds, CancellationToken cancellationToken);

    Task<DaemonCommandResult> LoginViaLinkAsync(CancellationToken cancellationToken);

    Task<DaemonCommandResult> LoginWithAuthKeyAsync(string authKey, string? networkId, CancellationToken cancellationToken);

    Task<DaemonCommandResult> LogoutAsync(CancellationToken cancellationToken);

    Task<DaemonCommandResult> ListUserNetworksAsync(CancellationToken cancellationToken);

    Task<DaemonCommandResult> SwapNetworkAsync(string networkId, CancellationToken cancellationToken);

    Task<DaemonCommandResult> ShadowListSessionsAsync(string target, CancellationToken cancellationToken);

    /// <summary>
    /// callerSid comes from DaemonControlRequest.CallerSid, which the server sets and JSON never
    /// fills.
    /// </summary>
    Task<DaemonCommandResult> ShadowStartAsync(string target, uint targetSessionId, bool wantControl, string captureAlgorithm, string? callerSid, CancellationToken cancellationToken);

    Task<DaemonCommandResult> ShadowStopAsync(ulong shadowSessionId, CancellationToken cancellationToken);

    Task<DaemonCommandResult> ExitPointAdvertiseAsync(bool enabled, CancellationToken cancellationToken);

    Task<DaemonCommandResult> ExitPointUseAsync(string target, CancellationToken cancellationToken);

    Task<DaemonCommandResult> ExitPointOffAsync(CancellationToken cancellationToken);
}
