/*
 * Carries out the exit-point commands. Each one stores the user's choice in the runtime state, has
 * the exit-point service apply it to the current node map, and then reads the status back to word
 * the answer. Offering this device as an exit point also sends a keep-alive at once. Choosing or
 * clearing an exit point can be overruled by a network's mandatory directive. The stored choice is
 * then kept, and the answer describes where the directive sends traffic.
 */
namespace Melmera.Daemon;

/// <summary>The exit-point commands.</summary>
internal sealed partial class TapClientController
{
    public async Task<DaemonCommandResult> ExitPointAdvertiseAsync(bool enabled, CancellationToken cancellationToken)
    {
        state.SetAdvertiseExitPoint(enabled);
        // The keep-alive is awaited before ApplyAsync, so the apply step reads membership.Current
        // as it stands after that call returns.
        await membership.KeepAliveNowAsync(cancellationToken);
        await exitPoints.ApplyAsync(membership.Current);
        return new DaemonCommandResult
        {
            Success = true,
            Message = enabled ? "Offering this device as an exit point; it serves once the network approves it." : "No longer offering this device as an exit point.",
            Status = GetStatus(),
        };
    }

    /// <summary>Routes internet-bound traffic through the named exit point, which the node map must list as approved.</summary>
    public async Task<DaemonCommandResult> ExitPointUseAsync(string target, CancellationToken cancellationToken)
    {
        // FindPeer tries the assigned IP first, then the name or the client id. With no node map
        // yet, every target is reported as not found.
        var peer = membership.Current is { } map ? FindPeer(map, target) : null;
        if (peer is null)
        {
            return DaemonCommandResult.Failed("peer_not_found", $"No peer '{target}' in this device's network.");
        }

        // Only a peer that the node map flags as an exit point can be chosen. Otherwise nothing is
        // stored.
        if (!peer.ExitPoint)
        {
            return DaemonCommandResult.Failed("not_exit_point", $"{peer.ComputerName} is not an approved exit point.");
        }

        state.SetSelectedExitPoint(peer.ClientId);
        await exitPoints.ApplyAsync(membership.Current);
        // Status is read after ApplyAsync, so it reflects the routes that were actually installed.
        var status = GetStatus();
        if (status.ExitPointMandatory)
        {
            return MandatoryExitPointAnswer(status);
        }

        // Success follows ExitPointRoutesActive, not the selection. The choice is already stored
        // even when the routes fail.
        return status.ExitPointRoutesActive
            ? new DaemonCommandResult { Success = true, Message = $"Internet traffic now leaves through {peer.ComputerName}.", Status = status }
            : new DaemonCommandResult { Success = false, Code = "routes_failed", Error = "The exit point's routes could not be installed.", Status = status };
    }

    public async Task<DaemonCommandResult> ExitPointOffAsync(CancellationToken cancellationToken)
    {
        // An empty id clears the selection, yet a mandatory directive can still route traffic
        // through an exit point afterwards.
        state.SetSelectedExitPoint(string.Empty);
        await exitPoints.ApplyAsync(membership.Current);
        var status = GetStatus();
        return status.ExitPointMandatory
            ? MandatoryExitPointAnswer(status)
            : new DaemonCommandResult { Success = true, Message = "Internet traffic leaves directly again.", Status = status };
    }

    /// <summary>A mandatory directive wins over the user's choice, which stays stored; the answer says where traffic leaves.</summary>
    private DaemonCommandResult MandatoryExitPointAnswer(DaemonStatusSnapshot status) => new()
    {
        Success = true,
        Message = status.ExitPointRoutesActive
            ? $"The network's exit point directive applies: internet traffic leaves through {status.ExitPointName}."
            : exitPoints.ClosedOff
                ? "The network's mandatory exit point is not serving: internet traffic is closed off."
                : "The network's exit point directive applies: internet traffic leaves directly.",
        Status = status,
    };
}
