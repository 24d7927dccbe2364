/*
 * Holds the controller's shared dependencies and its general commands. GetStatus merges the data
 * plane's runtime snapshot into the stored state and finishes it with CompleteStatus, and most
 * commands return that status. StartAsync and StopAsync first record whether the daemon should be
 * running, then bring the data plane up or take it down. Stopping clears the exit-point routes and
 * refreshes peer names before every network is stopped with its adapter deleted.
 */
using Microsoft.Extensions.Logging;
using MelmeraDaemon;
using RALRAREX.Networking;

namespace Melmera.Daemon;

/// <summary>The daemon's controller: carries out the control channel's commands on its state and data plane.</summary>
internal sealed partial class TapClientController : ITapClientControlApi
{
    private readonly DaemonRuntimeState state;
    private readonly NetworkDataPlaneManager dataPlane;
    private readonly ILogger<TapClientController> logger;

    public DaemonStatusSnapshot GetStatus()
    {
        var runtime = dataPlane.GetRuntimeSnapshot();
        // The runtime snapshot supplies the active network ids, the assigned IPs and whether any
        // runtime state exists. The stored state adds its own fields to these.
        var status = state.CreateSnapshot(ClientId, IsRegistered, runtime.ActiveNetworkIds, runtime.AssignedIps, runtime.HasRuntimeState);
        CompleteStatus(status);
        return status;
    }

    public DaemonCommandResult GetTelemetry()
    {
        // The network snapshot may be null. Every field then falls back to zero, false or empty,
        // and the peer list is empty.
        var network = dataPlane.GetNetworkTelemetrySnapshot();
        var telemetry = new DaemonTelemetrySnapshot
        {
            MachineName = Environment.MachineName,
            NameInNetwork = state.NameInNetwork,
            LocalUdpPort = network?.LocalUdpPort ?? 0,
            RelayConnected = network?.RelayConnected ?? false,
            RelayEndpoint = network?.RelayEndpoint ?? string.Empty,
            LocalFingerprint = network?.LocalFingerprint ?? string.Empty,
            LocalEndpoints = network?.LocalEndpoints ?? [],
            LocalNatType = network?.LocalNatType ?? string.Empty,
            PeerCount = network?.PeerCount ?? 0,
            Peers = (network?.Peers ?? []).Select(peer => new DaemonPeerTelemetrySnapshot
            {
                Fingerprint = peer.PeerFingerprint,
                PathState = peer.State,
                Transport = peer.Transport,
                TransportEndpoint = peer.TransportEndpoint,
                LatencyMs = peer.RoundTripTimeMs > 0 ? (int)Math.Round(peer.RoundTripTimeMs) : null,
            }).ToList(),
        };
        CompleteTelemetry(telemetry);
        return new DaemonCommandResult { Success = true, Telemetry = telemetry };
    }

    public Task<DaemonCommandResult> ConfigureAsync(bool? debugLogs, CancellationToken cancellationToken)
    {
        // A null setting leaves debug logging unchanged. The answer reports the state that holds
        // after the call either way.
        if (debugLogs is { } enabled)
        {
            MjLoggingBootstrapper.SetDebugLogsEnabled(enabled);
        }

        return Task.FromResult(new DaemonCommandResult
        {
            Success = true,
            Message = $"Debug logs {(MjLoggingBootstrapper.IsDebugLogsEnabled() ? "enabled" : "disabled")}.",
            Status = GetStatus(),
        });
    }

    public async Task<DaemonCommandResult> StartAsync(CancellationToken cancellationToken)
    {
        state.SetWantRunning(true);
        logger.LogInformation("Start requested: bringing the data plane up.");
        await BringDataPlaneUpAsync(cancellationToken);
        return new DaemonCommandResult { Success = true, Message = "melmera is running.", Status = GetStatus() };
    }

    public async Task<DaemonCommandResult> StopAsync(CancellationToken cancellationToken)
    {
        state.SetWantRunning(false);
        logger.LogInformation("Stop requested: taking the data plane down.");
        // Exit-point routes are cleared while the data plane is still up. Peer names are refreshed
        // before every network stops.
        await exitPoints.ClearAsync();
        membership.RefreshPeerNames();
        await dataPlane.StopAllAsync(deleteAdapters: true);
        return new DaemonCommandResult { Success = true, Message = "melmera is stopped.", Status = GetStatus() };
    }
}
