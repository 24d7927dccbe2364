using System.Net;
using ControlPlane.Contracts.V1;
using Melmera.Device;
using MelmeraDaemon;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RALRAREX.Networking;

namespace Melmera.Daemon;

/// <summary>
/// Exit points. As an exit: once the node map marks this advertising member an exit point, forwarding and masquerade
/// for its tunnel (ExitRouteManager), withdrawn with the approval. As a client: the selected (or mandated) exit
/// point's routes through the tunnel, with the relay, peers and control plane pinned to the physical uplink; a
/// mandatory directive that cannot be served closes the internet off unless it fails open.
/// </summary>
internal sealed class ExitPointService
{
    private readonly NetworkDataPlaneManager dataPlane;
    private readonly DaemonRuntimeState state;
    private readonly TapClientOptions options;
    private readonly ILogger<ExitPointService> logger;
    /// <summary>
    /// Serialises ApplyAsync and ClearAsync; the route and forwarding fields change only under this
    /// gate.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private (string Adapter, string Cidr)? forwarding;
    private ExitRoutePlan? routes;
    private bool blackhole;
    private BypassPinState blackholePins = new([], string.Empty);
    private NodeMapPeer? exit;

    public ExitPointService(NetworkDataPlaneManager dataPlane, DaemonRuntimeState state, IOptions<TapClientOptions> options, ILogger<ExitPointService> logger)
    {
        this.dataPlane = dataPlane;
        this.state = state;
        this.options = options.Value;
        this.logger = logger;
    }

    /// <summary>The exit point this member's internet-bound traffic goes to, while its routes are in.</summary>
    public NodeMapPeer? ActiveExit => routes is null ? null : exit;

    public bool ForwardingActive => forwarding is not null;

    /// <summary>A mandatory directive's exit point does not serve and the internet is blackholed.</summary>
    public bool ClosedOff => blackhole;

    /// <summary>Brings forwarding and client routes in line with the map and the user's choice.</summary>
    public async Task ApplyAsync(NodeMapState? map)
    {
        await gate.WaitAsync();
        try
        {
            // A null map gives an empty adapter, which switches both sides off. This is the
            // ClearAsync path.
            var adapter = map is null ? string.Empty : dataPlane.GetAdapterNameForNetwork(map.NetworkId);
            ApplyExitSide(map, adapter);
            ApplyClientSide(map, adapter);
        }
        finally
        {
            gate.Release();
        }
    }

    private void ApplyExitSide(NodeMapState? map, string adapter)
    {
        var serve = map is not null && adapter.Length > 0 && map.Self.ExitPoint && state.AdvertiseExitPoint;
        var cidr = serve ? OverlayCidr(map!.Self.AssignedIp) : string.Empty;
        if (serve && forwarding is { } stale && stale != (adapter, cidr))
        {
            // The adapter or the overlay address changed: forwarding moves to the new ones.
            ExitRouteManager.DisableExitForwarding(stale.Adapter, stale.Cidr);
            forwarding = null;
        }

        if (serve && forwarding is null)
        {
            // On failure, forwarding stays null and the next apply tries again.
            if (ExitRouteManager.EnableExitForwarding(adapter, cidr))
            {
                forwarding = (adapter, cidr);
                logger.LogInformation("Serving as exit point for {Cidr} on {Adapter}.", cidr, adapter);
            }
        }
        else if (!serve && forwarding is { } active)
        {
            ExitRouteManager.DisableExitForwarding(active.Adapter, active.Cidr);
            forwarding = null;
            logger.LogInformation("No longer serving as exit point.");
        }
    }

    private void ApplyClientSide(NodeMapState? map, string adapter)
    {
        var directive = map?.ExitDirective ?? new NodeMapExitPointDirective();
        var wanted = directive.Mandatory && directive.ExitPointClientId.Length > 0 ? directive.ExitPointClientId : state.SelectedExitPointClientId;
        var peer = map is not null && wanted.Length > 0 && map.Peers.TryGetValue(wanted, out var candidate) && candidate.ExitPoint ? candidate : null;
        if (peer is not null && adapter.Length > 0)
        {
            var plan = new ExitRoutePlan(adapter, map!.Self.AssignedIp, BypassHosts(), state.ExitPointAllowLan);
            // Any change to the adapter, the LAN allowance or the host list removes and reinstalls
            // the routes. routes keeps only the pins actually installed, so if a host failed to
            // pin, the lists differ and the routes are rebuilt on the next apply.
            if (routes is not null && (routes.InterfaceName != plan.InterfaceName || routes.AllowLan != plan.AllowLan || !routes.BypassHostIps.SequenceEqual(plan.BypassHostIps)))
            {
                ExitRouteManager.RemoveClientRoutes(routes);
                routes = null;
            }

            if (routes is null)
            {
                RemoveBlackhole(plan.BypassHostIps); // it holds the routes' own prefixes
                var result = ExitRouteManager.ApplyClientRoutes(plan);
                routes = result.RoutesInstalled ? plan with { BypassHostIps = result.InstalledPins } : null;
            }

            if (routes is not null)
            {
                // exit is set only while routes are in, matching ActiveExit.
                exit = peer;
                return;
            }
        }

        if (routes is not null)
        {
            ExitRouteManager.RemoveClientRoutes(routes);
            routes = null;
        }

        exit = null;
        // The mandated exit point itself is never closed off; while the others are, the relay, the peers and the control
        // plane stay pinned to the uplink, so that they learn when the exit point serves again.
        var closeOff = directive.Mandatory && !directive.FailOpen && map is not null && directive.ExitPointClientId != map.Self.ClientId;
        // Pins go in before the blackhole so the uplink hosts stay reachable once it is in. If the
        // install fails, blackhole stays false and the next apply tries again.
        if (closeOff && !blackhole)
        {
            blackholePins = ExitRouteManager.ReconcileBypassPins([], string.Empty, BypassHosts());
            blackhole = ExitRouteManager.InstallFailClosedBlackhole(state.ExitPointAllowLan);
        }
        else if (!closeOff)
        {
            // Passing no kept pins takes every blackhole pin out.
            RemoveBlackhole([]);
        }
    }

    /// <summary>Takes the fail-closed blackhole out, and those of its pins that <paramref name="keptPins"/> does not list.</summary>
    private void RemoveBlackhole(IReadOnlyList<string> keptPins)
    {
        if (blackhole)
        {
            ExitRouteManager.RemoveFailClosedBlackhole();
            ExitRouteManager.ReconcileBypassPins(blackholePins.Installed, blackholePins.UnderlayGateway, keptPins);
            blackhole = false;
        }
    }

    /// <summary>Addresses that must keep using the physical uplink: the relay, peers' direct endpoints, the control plane.</summary>
    private IReadOnlyList<string> BypassHosts()
    {
        var hosts = dataPlane.GetKnownUnderlayIpv4Addresses().ToList();
        foreach (var url in new[] { options.ControlPlane.ServerUrl, options.ControlPlane.FallbackServerUrl })
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                try
                {
                    // IPv4 only. A literal host is used as it is, without DNS.
                    hosts.AddRange(IPAddress.TryParse(uri.Host, out var literal)
                        ? [literal.ToString()]
                        : Dns.GetHostAddresses(uri.Host).Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.ToString()));
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    // A host that cannot be resolved is simply left unpinned for this round.
                    logger.LogWarning("Control plane host {Host} not resolved, not pinned: {Message}", uri.Host, ex.Message);
                }
            }
        }

        // Deduplicated and sorted so the SequenceEqual in ApplyClientSide sees an identical list
        // when nothing has changed.
        return hosts.Distinct().Order().ToList();
    }

    private string OverlayCidr(string assignedIp)
    {
        Ipv4RouteScope.TryParseIpv4(assignedIp, out var address);
        Ipv4RouteScope.TryParseIpv4(options.Adapter.SubnetMask, out var mask);
        var network = address & mask;
        var prefix = System.Numerics.BitOperations.PopCount(mask);
        return $"{network >> 24}.{(network >> 16) & 255}.{(network >> 8) & 255}.{network & 255}/{prefix}";
    }

    public void FillStatus(DaemonStatusSnapshot status, NodeMapState? map)
    {
        status.ExitPointApproved = map?.Self.ExitPoint == true;
        status.ExitPointForwardingActive = ForwardingActive;
        status.ExitPointRoutesActive = routes is not null;
        status.ExitPointMandatory = map?.ExitDirective.Mandatory == true;
        status.ExitPointFailOpen = map?.ExitDirective.FailOpen == true;
        if (exit is { } peer)
        {
            status.ExitPointClientId = peer.ClientId;
            status.ExitPointName = peer.ComputerName;
            status.ExitPointIp = peer.AssignedIp;
        }
        else
        {
            // With no exit in use, the status reports the user's selection, not a mandated id.
            status.ExitPointClientId = state.SelectedExitPointClientId;
        }
    }

    /// <summary>Stop and logout: every route and rule this service put in goes.</summary>
    public Task ClearAsync() => ApplyAsync(null);
}
