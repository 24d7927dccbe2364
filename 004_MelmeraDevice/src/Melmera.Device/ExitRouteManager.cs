using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Melmera.Device;

/// <summary>
/// Installs the local data-plane routing for exit-point mode.
///
/// Client side: split routes that send traffic into the overlay interface, and relay
/// endpoints pinned to the physical uplink BEFORE the routes go in, because the encrypted
/// stream must not loop into its own TUN.
///
/// Exit side: IPv4 forwarding + source NAT on the egress path so one public IP serves many
/// clients.
///
/// A static OS-dispatching seam with no client state; failures log and return rather than
/// throw (route presence is best-effort; the reconcile loop re-asserts).
/// </summary>
public static class ExitRouteManager
{
    /// <summary>Split halves of the IPv4 default route — more specific than 0.0.0.0/0's
    /// metric, so they win without ever minting a competing default.</summary>
    private static readonly string[] SplitDefaultPrefixes = ["0.0.0.0/1", "128.0.0.0/1"];

    /// <summary>RFC1918 private space, routed into the tunnel when LAN does not stay local.</summary>
    private static readonly string[] PrivatePrefixes = ["10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16"];

    /// <summary>
    /// Used both as the nftables table name and the Windows NetNat name. Disable deletes by this
    /// name, so it must stay the same as Enable uses.
    /// </summary>
    private const string NatRuleName = "Melmera-ExitPoint";

    /// <param name="Gateway">Textual next-hop of the physical underlay default route.</param>
    /// <param name="InterfaceId">Platform interface handle for that gateway: `if N` index
    /// on Windows, interface name elsewhere.</param>
    internal readonly record struct UnderlayPath(string Gateway, string InterfaceId);

    /// <summary>Exit-side forwarding is supported where the host firewall/forwarding surface
    /// is one the agent can drive from the same process that owns the TUN.</summary>
    public static bool IsExitSideSupported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    /// <summary>Client-side routing is supported via netsh (Windows), iproute2 (Linux) and
    /// route(8) (macOS).</summary>
    public static bool IsClientSideSupported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();

    /// <summary>
    /// Client half: install relay host-route pins first, then the split routes.
    /// <see cref="ClientRouteResult.Applied"/> reflects whether every interface route landed
    /// — callers keep the plan pending when it is false so the next reconcile retries.
    /// Destination-specific bypass pins are non-fatal individually: unpinned relay targets
    /// route into the tunnel rather than crashing the reconcile loop.
    /// </summary>
    public static ClientRouteResult ApplyClientRoutes(ExitRoutePlan plan)
    {
        if (!IsClientSideSupported)
        {
            DeviceTrace.Warning("ExitRouteManager: client-side exit routing is not supported on this platform.");
            // Not applied, with no pins and no gateway, so the caller keeps the plan pending.
            return new ClientRouteResult(false, [], string.Empty);
        }

        // Read once, so every pin in this call uses the same next-hop.
        UnderlayPath? underlay = TryGetUnderlayPath();
        var underlayGateway = underlay?.Gateway ?? string.Empty;
        IReadOnlyList<string> hosts = NormalizeBypassHosts(plan.BypassHostIps);
        var pinned = new List<string>();
        if (underlay is null)
        {
            DeviceTrace.Warning("ExitRouteManager: no physical default gateway found; skipping bypass pins. Relay/control-plane traffic may loop into the tunnel.");
        }
        else
        {
            foreach (var host in hosts)
            {
                // A /32 is more specific than either /1 split half, so the pinned host keeps using
                // the physical uplink.
                if (TryAddRouteViaGateway($"{host}/32", underlay.Value))
                    pinned.Add(host);
            }
        }
        // With no underlay nothing is pinned, so this reports 0/N.
        if (pinned.Count < hosts.Count)
            DeviceTrace.Warning($"ExitRouteManager: only {pinned.Count}/{hosts.Count} bypass pins installed; "
                + "the rest retry on the next reconcile — unpinned overlay transport endpoints route into the tunnel meanwhile.");

        // Interface routes go in even when pins failed; the result reflects only these routes.
        var allRoutesApplied = ApplyInterfaceRoutes(
            plan.AllowLan,
            prefix => TryAddRouteViaInterface(prefix, plan));

        DeviceTrace.Info($"ExitRouteManager: client routes applied via '{plan.InterfaceName}' (allowLan={plan.AllowLan}, bypassPins={pinned.Count}/{hosts.Count}, ok={allRoutesApplied}).");
        // The gateway is returned so ReconcileBypassPins can detect an uplink change later.
        return new ClientRouteResult(allRoutesApplied, pinned, underlayGateway);
    }

    /// <summary>Current physical default-route gateway (empty when none could be read).</summary>
    public static string CurrentUnderlayGateway() =>
        TryGetUnderlayPath()?.Gateway ?? string.Empty;

    /// <summary>
    /// Installs the complete interface-scoped route set for a plan — the always-on split
    /// halves plus, when <paramref name="allowLan"/> is false, the RFC1918 space — and
    /// returns whether EVERY route landed.
    /// </summary>
    internal static bool ApplyInterfaceRoutes(bool allowLan, Func<string, bool> addRouteViaInterface)
    {
        bool allApplied = true;
        // `&=` rather than `&&`, so every prefix is attempted even after one fails.
        foreach (var prefix in SplitDefaultPrefixes)
            allApplied &= addRouteViaInterface(prefix);
        bool privateApplied = true;
        if (!allowLan)
        {
            // Private-range traffic must not leak to the physical LAN.
            foreach (var prefix in PrivatePrefixes)
                privateApplied &= addRouteViaInterface(prefix);
        }
        return allApplied && privateApplied;
    }

    public static void RemoveClientRoutes(ExitRoutePlan plan)
    {
        if (!IsClientSideSupported)
            return;
        // All prefixes are removed whatever AllowLan was; deleting an absent route counts as
        // success through the benign strings.
        foreach (var prefix in SplitDefaultPrefixes)
            TryDeleteRoute(prefix, plan);
        foreach (var prefix in PrivatePrefixes)
            TryDeleteRoute(prefix, plan);
        // The underlay is read again at removal time. On Windows a null result skips the pin
        // deletes.
        var underlay = TryGetUnderlayPath();
        foreach (var host in NormalizeBypassHosts(plan.BypassHostIps))
            TryDeleteHostBypassRoute($"{host}/32", underlay);
        DeviceTrace.Info($"ExitRouteManager: client routes removed for '{plan.InterfaceName}'.");
    }

    /// <summary>
    /// Incrementally reconciles per-host bypass pins.
    ///
    /// Pins for hosts dropped from the allowlist are removed; pins for newly-resolved
    /// addresses are added; pins for unchanged addresses are left ALONE, so control-plane
    /// and relay traffic is never stranded between a delete and a re-add. When the physical
    /// default gateway itself changes, every old pin is stale and is torn down before the
    /// carried hosts are re-pinned.
    ///
    /// Non-fatal like the full install: pins that fail to add are logged, not thrown.
    /// </summary>
    public static BypassPinState ReconcileBypassPins(IReadOnlyList<string> previousInstalled, string previousGateway, IReadOnlyList<string> nextHosts)
    {
        var underlay = TryGetUnderlayPath();
        var gateway = underlay?.Gateway ?? string.Empty;
        var previous = new HashSet<string>(NormalizeBypassHosts(previousInstalled), StringComparer.OrdinalIgnoreCase);
        var next = new HashSet<string>(NormalizeBypassHosts(nextHosts), StringComparer.OrdinalIgnoreCase);

        // The physical uplink itself changed: every old pin was keyed to a next-hop that no
        // longer exists, so tear them all down before carrying anything over.
        bool gatewayChanged = (previousGateway ?? string.Empty).Length > 0
                              && gateway.Length > 0
                              && !string.Equals(previousGateway, gateway, StringComparison.OrdinalIgnoreCase);
        if (gatewayChanged)
        {
            foreach (var host in previous)
                TryDeleteHostBypassRoute($"{host}/32", underlay);
            // Cleared so every next host counts as new and is re-pinned via the new gateway.
            previous.Clear();
        }

        // Hosts in both sets keep their existing routes untouched.
        var installed = previous.Intersect(next).ToList();

        int added = 0;
        int attempted = 0;
        foreach (var host in next.Except(previous))
        {
            attempted++;
            // With no underlay each new host still counts as attempted, so the warning below
            // fires.
            if (underlay is not null && TryAddRouteViaGateway($"{host}/32", underlay.Value))
            {
                installed.Add(host);
                added++;
            }
        }
        if (added < attempted)
            DeviceTrace.Warning($"ExitRouteManager: only {added}/{attempted} new bypass pins installed during reconcile; "
                + "the rest retry next reconcile — unpinned overlay transport endpoints route into the tunnel meanwhile.");

        int removed = 0;
        // After a gateway change previous is empty, so nothing is removed here. The count is of
        // attempts, not confirmed deletes.
        foreach (var host in previous.Except(next))
        {
            TryDeleteHostBypassRoute($"{host}/32", underlay);
            removed++;
        }

        DeviceTrace.Info($"ExitRouteManager: bypass pins reconciled (+{added}, -{removed}, reanchored={gatewayChanged}).");
        // Only confirmed pins are returned. A failed new host stays outside `installed`, so the
        // next call sees it as new and retries it.
        return new BypassPinState(installed, gateway);
    }

    /// <summary>
    /// Fail-closed lockdown for exit mode: installs BLACKHOLE routes so traffic to the
    /// off-LAN internet dies instead of silently leaking outside the tunnel. Linux only.
    /// </summary>
    public static bool InstallFailClosedBlackhole(bool allowLan)
    {
        if (!OperatingSystem.IsLinux())
            return false;
        bool ok = true;
        // An existing blackhole ("File exists") counts as installed, so re-asserting is harmless.
        foreach (var prefix in SplitDefaultPrefixes)
            ok &= RunOk("ip", ["route", "add", "blackhole", prefix], benign: "File exists");
        if (!allowLan)
        {
            foreach (var prefix in PrivatePrefixes)
                ok &= RunOk("ip", ["route", "add", "blackhole", prefix], benign: "File exists");
        }
        DeviceTrace.Info($"ExitRouteManager: fail-closed blackhole routes installed (allowLan={allowLan}, ok={ok}).");
        return ok;
    }

    /// <summary>Removes the fail-closed blackholes once the overlay interface serves routes again.</summary>
    public static void RemoveFailClosedBlackhole()
    {
        if (!OperatingSystem.IsLinux())
            return;
        // Private blackholes are removed whatever allowLan was; missing ones report "No such
        // process" and count as success.
        foreach (var prefix in SplitDefaultPrefixes)
            RunOk("ip", ["route", "del", "blackhole", prefix], benign: "No such process");
        foreach (var prefix in PrivatePrefixes)
            RunOk("ip", ["route", "del", "blackhole", prefix], benign: "No such process");
        DeviceTrace.Info("ExitRouteManager: fail-closed blackhole routes removed.");
    }

    /// <summary>Exit half: forwarding on the TUN interface and masquerade (many-to-one NAT)
    /// out the egress path, so one public IP serves many overlay clients.</summary>
    public static bool EnableExitForwarding(string tunInterfaceName, string overlayCidr)
    {
        if (!IsExitSideSupported)
        {
            DeviceTrace.Warning("ExitRouteManager: exit-side forwarding is not supported on this platform.");
            return false;
        }
        if (OperatingSystem.IsLinux())
            return EnableLinuxExitForwarding(tunInterfaceName, overlayCidr);
        if (OperatingSystem.IsWindows())
            return EnableWindowsExitForwarding(tunInterfaceName, overlayCidr);
        return false;
    }

    public static void DisableExitForwarding(string tunInterfaceName, string overlayCidr)
    {
        // Unlike Enable there is no support check; on other platforms this does nothing.
        if (OperatingSystem.IsLinux())
        {
            DisableLinuxExitForwarding(tunInterfaceName, overlayCidr);
            return;
        }
        if (OperatingSystem.IsWindows())
            DisableWindowsExitForwarding(tunInterfaceName);
    }

    internal static bool TryAddRouteViaInterface(string prefix, ExitRoutePlan plan)
    {
        if (OperatingSystem.IsWindows())
            return RunOk("netsh", ["interface", "ipv4", "add", "route", prefix, $"interface={plan.InterfaceName}", "nexthop=0.0.0.0", "metric=1", "store=active"], benign: "object already exists");
        if (OperatingSystem.IsLinux())
            return RunOk("ip", ["route", "add", prefix, "dev", plan.InterfaceName], benign: "File exists");
        if (OperatingSystem.IsMacOS())
            return RunOk("route", ["-q", "-n", "add", "-net", prefix, "-interface", plan.InterfaceName], benign: "File exists");
        return false;
    }

    private static void TryDeleteRoute(string prefix, ExitRoutePlan plan)
    {
        if (OperatingSystem.IsWindows())
            RunOk("netsh", ["interface", "ipv4", "delete", "route", prefix, $"interface={plan.InterfaceName}", "store=active"], benign: "Element not found");
        else if (OperatingSystem.IsLinux())
            RunOk("ip", ["route", "del", prefix, "dev", plan.InterfaceName], benign: "No such process");
        else if (OperatingSystem.IsMacOS())
            RunOk("route", ["-q", "-n", "delete", "-net", prefix], benign: "not in table");
    }

    internal static bool TryAddRouteViaGateway(string prefix, UnderlayPath underlay)
    {
        // Each platform pins against its OWN interface handle: netsh wants the `if N` index,
        // iproute2 and route(8) take the gateway directly.
        if (OperatingSystem.IsWindows())
            return RunOk("netsh", ["interface", "ipv4", "add", "route", prefix, $"interface={underlay.InterfaceId}", $"nexthop={underlay.Gateway}", "metric=1", "store=active"], benign: "object already exists");
        if (OperatingSystem.IsLinux())
            return RunOk("ip", ["route", "add", prefix, "via", underlay.Gateway], benign: "File exists");
        if (OperatingSystem.IsMacOS())
            return RunOk("route", ["-q", "-n", "add", "-net", prefix, underlay.Gateway], benign: "File exists");
        return false;
    }

    internal static void TryDeleteHostBypassRoute(string prefix, UnderlayPath? underlay)
    {
        if (OperatingSystem.IsWindows())
        { if (underlay is not null) RunOk("netsh", ["interface", "ipv4", "delete", "route", prefix, $"interface={underlay.Value.InterfaceId}", "store=active"], benign: "Element not found"); }
        else if (OperatingSystem.IsLinux())
            RunOk("ip", ["route", "del", prefix], benign: "No such process");
        else if (OperatingSystem.IsMacOS())
            RunOk("route", ["-q", "-n", "delete", "-net", prefix], benign: "not in table");
    }

    internal static UnderlayPath? TryGetUnderlayPath()
    {
        if (OperatingSystem.IsLinux())
        {
            // Linux and macOS ask the routing tool first. Windows, or a failed or rejected tool
            // answer, falls through to adapter enumeration.
            var linux = TryGetUnderlayPathFromCommand("ip", ["route", "show", "default"], ParseLinuxDefaultRoute);
            if (linux is not null) return linux;
        }
        else if (OperatingSystem.IsMacOS())
        {
            var mac = TryGetUnderlayPathFromCommand("route", ["-n", "get", "default"], ParseMacDefaultRoute);
            if (mac is not null) return mac;
        }
        // Fallback: any non-loopback, non-overlay interface with an IPv4 gateway address.
        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback || iface.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                // The same overlay patterns as IsOverlayInterfaceName, so the fallback never picks
                // the overlay as uplink.
                if (iface.Description?.Contains("wintun", StringComparison.OrdinalIgnoreCase) == true
                    || iface.Name.StartsWith("utun", StringComparison.OrdinalIgnoreCase)
                    || iface.Name.Equals("Melmera", StringComparison.OrdinalIgnoreCase))
                    continue;
                var props = iface.GetIPProperties();
                foreach (var gateway in props.GatewayAddresses)
                {
                    if (gateway.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(gateway.Address)
                        && !gateway.Address.Equals(IPAddress.Any))
                    {
                        // On Windows netsh takes the interface index; elsewhere the name.
                        string handle = iface.Name;
                        if (OperatingSystem.IsWindows())
                        {
                            // If the index cannot be read, the loop moves on to this adapter's
                            // next gateway.
                            try { handle = props.GetIPv4Properties().Index.ToString(System.Globalization.CultureInfo.InvariantCulture); }
                            catch (NetworkInformationException) { continue; }
                        }
                        // The first qualifying gateway in enumeration order wins.
                        return new UnderlayPath(gateway.Address.ToString(), handle);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Route pinning is best-effort structurally (callers degrade to unpinned routes),
            // but an operator staring at a mis-pinned deploy needs the actual OS answer.
            DeviceTrace.Warning($"ExitRouteManager: failed to read the physical default gateway — {ex.GetType().Name}: {ex.Message}");
        }
        return null;
    }

    private static UnderlayPath? TryGetUnderlayPathFromCommand(string tool, string[] args, Func<string, UnderlayPath?> parse)
    {
        try
        {
            var output = RunCapture(tool, args);
            // Empty output, e.g. the tool is missing or printed nothing, sends the caller to the
            // fallback.
            if (output.Length == 0) return null;
            var path = parse(output);
            if (path is null) return null;
            // Pinning against an overlay/tunnel interface would be self-defeating — the
            // pin must point at the physical uplink.
            if (IsOverlayInterfaceName(path.Value.InterfaceId))
                return null;
            // Rejects anything that is not a usable IPv4 next-hop, e.g. an IPv6 gateway.
            if (!IPAddress.TryParse(path.Value.Gateway, out var addr)
                || addr.AddressFamily != AddressFamily.InterNetwork
                || IPAddress.IsLoopback(addr)
                || addr.Equals(IPAddress.Any))
                return null;
            return path;
        }
        catch (Exception ex)
        {
            DeviceTrace.Debug($"ExitRouteManager: default-route lookup via {tool} failed — {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>`ip route show default` prints "default via <gw> dev <if> proto ... metric N".
    /// Pure function so it is unit-testable without a live routing table.</summary>
    internal static UnderlayPath? ParseLinuxDefaultRoute(string output)
    {
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("default ", StringComparison.Ordinal))
                continue;
            var via = TokenAfter(line, "via");
            var dev = TokenAfter(line, "dev");
            if (via is not null && dev is not null)
                return new UnderlayPath(via, dev);
        }
        return null;
    }

    /// <summary>`route -n get default` prints "gateway: <gw>" and "interface: <if>" lines
    /// (order may vary). Pure function so it is unit-testable.</summary>
    internal static UnderlayPath? ParseMacDefaultRoute(string output)
    {
        string? gateway = null;
        string? iface = null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            // If a key repeats, its last line wins. Both keys must appear or the result is null.
            if (line.StartsWith("gateway:", StringComparison.Ordinal))
                gateway = line["gateway:".Length..].Trim();
            else if (line.StartsWith("interface:", StringComparison.Ordinal))
                iface = line["interface:".Length..].Trim();
        }
        return gateway is not null && iface is not null ? new UnderlayPath(gateway, iface) : null;
    }

    private static string? TokenAfter(string line, string keyword)
    {
        // A null separator splits on any whitespace; RemoveEmptyEntries drops runs of spaces.
        var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Stops one short so parts[i + 1] is in range; a keyword in last position yields null.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (string.Equals(parts[i], keyword, StringComparison.Ordinal))
                return parts[i + 1];
        }
        return null;
    }

    private static bool IsOverlayInterfaceName(string name) =>
        name.StartsWith("utun", StringComparison.OrdinalIgnoreCase)
        || name.Contains("wintun", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Melmera", StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<string> NormalizeBypassHosts(IReadOnlyList<string> hosts) =>
        (hosts ?? Array.Empty<string>())
            .Select(h => (h ?? string.Empty).Trim())
            .Where(h => h.Length > 0
                        && IPAddress.TryParse(h, out var addr)
                        && addr.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(addr))
            .Select(h => IPAddress.Parse(h).ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static bool EnableLinuxExitForwarding(string tunInterfaceName, string overlayCidr)
    {
        // 1. ip_forward: proc write first (no subprocess), sysctl(8) fallback.
        bool forward = TryWriteProcSys("/proc/sys/net/ipv4/ip_forward", "1");
        if (!forward)
            forward = RunOk("sysctl", ["-w", "net.ipv4.ip_forward=1"]);
        if (!forward)
        {
            DeviceTrace.Error("ExitRouteManager: could not enable IPv4 forwarding; exit point cannot serve.");
            return false;
        }

        // 2. nftables masquerade keyed on the overlay source prefix. A dedicated table keeps
        // the rule set surgically removable on disable without disturbing anything the
        // host's own firewall owns.
        bool masqueradeOk =
            RunOk("nft", ["add", "table", "ip", NatRuleName], benign: "File exists")
            && RunOk("nft", ["add", "chain", "ip", NatRuleName, "postrouting",
                "{ type nat hook postrouting priority 100 ; }"], benign: "File exists")
            && RunOk("nft", ["add", "rule", "ip", NatRuleName, "postrouting",
                "ip", "saddr", overlayCidr, "oifname", "!=", tunInterfaceName, "masquerade"]);

        if (!masqueradeOk)
        {
            // iptables fallback for hosts without nft.
            if (RunOk("iptables", ["-t", "nat", "-C", "POSTROUTING", "-s", overlayCidr, "!", "-o", tunInterfaceName, "-j", "MASQUERADE"])
                || RunOk("iptables", ["-t", "nat", "-A", "POSTROUTING", "-s", overlayCidr, "!", "-o", tunInterfaceName, "-j", "MASQUERADE"]))
            {
                EnsureLinuxForwardAccepts(tunInterfaceName);
                DeviceTrace.Info($"ExitRouteManager: iptables masquerade active for {overlayCidr}.");
                return true;
            }
            DeviceTrace.Error("ExitRouteManager: neither nftables nor iptables could install the masquerade rule.");
            return false;
        }

        EnsureLinuxForwardAccepts(tunInterfaceName);
        DeviceTrace.Info($"ExitRouteManager: nftables masquerade active for {overlayCidr}.");
        return true;
    }

    private static void EnsureLinuxForwardAccepts(string tunInterfaceName)
    {
        // FORWARD drop policies would otherwise eat the masqueraded flow: accept traffic
        // entering via the overlay and returning inbound. -C first avoids stacking
        // duplicate rules across restarts.
        if (!RunOk("iptables", ["-C", "FORWARD", "-i", tunInterfaceName, "-j", "ACCEPT"]))
            RunOk("iptables", ["-A", "FORWARD", "-i", tunInterfaceName, "-j", "ACCEPT"]);
        // Only replies to flows that already exist are accepted back toward the overlay interface.
        if (!RunOk("iptables", ["-C", "FORWARD", "-o", tunInterfaceName, "-m", "state", "--state", "RELATED,ESTABLISHED", "-j", "ACCEPT"]))
            RunOk("iptables", ["-A", "FORWARD", "-o", tunInterfaceName, "-m", "state", "--state", "RELATED,ESTABLISHED", "-j", "ACCEPT"]);
    }

    private static void DisableLinuxExitForwarding(string tunInterfaceName, string overlayCidr)
    {
        // Deleting the table removes its chain and rules in one step; an absent table counts as
        // success.
        RunOk("nft", ["delete", "table", "ip", NatRuleName], benign: "No such file or directory");
        RemoveLinuxMasqueradeForInterface(tunInterfaceName);
        RunOk("iptables", ["-D", "FORWARD", "-i", tunInterfaceName, "-j", "ACCEPT"]);
        RunOk("iptables", ["-D", "FORWARD", "-o", tunInterfaceName, "-m", "state", "--state", "RELATED,ESTABLISHED", "-j", "ACCEPT"]);
        // ip_forward is left enabled: this host may serve other forwarding duties.
        DeviceTrace.Info("ExitRouteManager: Linux exit forwarding rules removed (ip_forward left as-is).");
    }

    /// <summary>
    /// -C/-D need the EXACT rule spec — so enumerate POSTROUTING's save output, match the
    /// MASQUERADE rule bound to OUR tun interface, and delete it via its own spec. (A
    /// bounded loop guards against leftovers stacking.)
    /// </summary>
    private static void RemoveLinuxMasqueradeForInterface(string tunInterfaceName)
    {
        // The trailing space stops "-o tun0" from also matching "-o tun01". It matches the "! -o
        // tun0 " form the enable path writes.
        string needle = $"-o {tunInterfaceName} ";
        // At most 16 deletions. The loop also stops when no rule matches or a delete fails, so it
        // always ends.
        for (int guard = 0; guard < 16; guard++)
        {
            var save = RunCapture("iptables", ["-t", "nat", "-S", "POSTROUTING"]);
            string? match = null;
            foreach (var raw in save.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("-A POSTROUTING", StringComparison.Ordinal)
                    && line.Contains("MASQUERADE", StringComparison.Ordinal)
                    && line.Contains(needle, StringComparison.Ordinal))
                {
                    match = line;
                    break;
                }
            }
            if (match is null)
                break;
            var spec = match["-A ".Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var deleteArgs = new List<string> { "-t", "nat", "-D" };
            deleteArgs.AddRange(spec);
            if (!RunOk("iptables", deleteArgs.ToArray()))
                break;
        }
    }

    /// <summary>Stdout-only capture (route lookups); a tool whose stdout is empty yields an
    /// empty string.</summary>
    private static string RunCapture(string tool, string[] args)
    {
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = tool,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var a in args)
                info.ArgumentList.Add(a);
            using var process = Process.Start(info);
            if (process is null) return string.Empty;
            var stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return stdout;
        }
        catch (Exception ex)
        {
            DeviceTrace.Debug($"ExitRouteManager: capture `{tool}` threw {ex.GetType().Name}: {ex.Message}");
            return string.Empty;
        }
    }

    private static bool EnableWindowsExitForwarding(string tunInterfaceName, string overlayCidr)
    {
        // 1. Forwarding enabled on the overlay interface (v4).
        if (!RunOk("netsh", ["interface", "ipv4", "set", "interface", $"interface={tunInterfaceName}", "forwarding=enabled"]))
        {
            DeviceTrace.Error("ExitRouteManager: could not enable forwarding on the TUN interface; exit point cannot serve.");
            return false;
        }
        // Also enable forwarding on the physical underlay so the host's IPv4 stack forwards
        // the overlay traffic out through it.
        var underlay = TryGetUnderlayInterfaceName();
        // The result is ignored: NAT setup still proceeds when the underlay cannot be switched.
        if (underlay is not null)
            RunOk("netsh", ["interface", "ipv4", "set", "interface", $"interface={underlay}", "forwarding=enabled"]);
        // 2. Source NAT for the overlay prefix (the many-to-one rule for exit mode), built
        // on New-NetNat.
        RunPowerShell($"Remove-NetNat -Name '{NatRuleName}' -Confirm:$false -ErrorAction SilentlyContinue");
        // Single quotes are doubled for the PowerShell single-quoted string, e.g. a'b becomes
        // 'a''b'.
        var quotedCidr = (overlayCidr ?? string.Empty).Replace("'", "''");
        // -ErrorAction Stop makes a failure terminate the command, giving a non-zero exit that
        // RunOk reports as false.
        if (!RunPowerShell($"New-NetNat -Name '{NatRuleName}' -InternalIPInterfaceAddressPrefix '{quotedCidr}' -ErrorAction Stop"))
        {
            DeviceTrace.Error("ExitRouteManager: New-NetNat failed; exit point cannot serve. "
                              + "Hint: the NAT feature requires the 'Windows NAT Driver' (winnat) service to be running.");
            // Rolls back TUN forwarding; the underlay setting is left as it is.
            RunOk("netsh", ["interface", "ipv4", "set", "interface", $"interface={tunInterfaceName}", "forwarding=disabled"]);
            return false;
        }
        DeviceTrace.Info($"ExitRouteManager: Windows NAT active for {overlayCidr}.");
        return true;
    }

    private static void DisableWindowsExitForwarding(string tunInterfaceName)
    {
        RunPowerShell($"Remove-NetNat -Name '{NatRuleName}' -Confirm:$false -ErrorAction SilentlyContinue");
        RunOk("netsh", ["interface", "ipv4", "set", "interface", $"interface={tunInterfaceName}", "forwarding=disabled"]);
        // The underlay interface's forwarding setting is intentionally NOT restored: its
        // prior state is not tracked, and turning it off could strand the machine.
        DeviceTrace.Info("ExitRouteManager: Windows exit forwarding removed (underlay forwarding left as-is).");
    }

    /// <summary>Best-effort lookup of an up, non-loopback, non-overlay adapter with an IPv4
    /// gateway — the one <see cref="EnableWindowsExitForwarding"/> promotes to
    /// forwarding=enabled. Null when no such interface exists.</summary>
    private static string? TryGetUnderlayInterfaceName()
    {
        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (iface.Description?.Contains("wintun", StringComparison.OrdinalIgnoreCase) == true) continue;
                var props = iface.GetIPProperties();
                if (props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                     && !g.Address.Equals(IPAddress.Any)))
                    return iface.Name;
            }
        }
        catch (Exception ex)
        {
            DeviceTrace.Debug($"ExitRouteManager: underlay interface lookup failed — {ex.GetType().Name}: {ex.Message}");
        }
        return null;
    }

    /// <summary>A direct write to `/proc/sys/...` avoids the subprocess round-trip for the
    /// common path.</summary>
    private static bool TryWriteProcSys(string path, string value)
    {
        try
        {
            // Without the proc file, e.g. off Linux, this returns false so the caller uses sysctl.
            if (!File.Exists(path)) return false;
            File.WriteAllText(path, value);
            return true;
        }
        catch (Exception ex)
        {
            DeviceTrace.Debug($"ExitRouteManager: write '{path}' failed — {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <param name="benign">Substring that, when present in a failing command's output,
    /// marks the failure as already-in-the-desired-state success (idempotent re-assert).</param>
    private static bool RunOk(string tool, string[] args, string? benign = null)
    {
        var info = new ProcessStartInfo
        {
            FileName = tool,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // Used only in log lines.
        var label = tool + " " + string.Join(' ', args);
        try
        {
            using var process = Process.Start(info);
            if (process is null)
            {
                DeviceTrace.Debug($"ExitRouteManager: Process.Start returned null for `{label}`");
                return false;
            }
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Exit 0 is still checked for usage text; the benign check below applies only to
            // non-zero exits.
            if (process.ExitCode == 0)
            {
                // A tool may exit 0 while its output reports a usage error.
                if (LooksLikeUsageError(stdout) || LooksLikeUsageError(stderr))
                {
                    DeviceTrace.Debug($"ExitRouteManager: `{label}` exited 0 but reported a usage error — treating as failure");
                    return false;
                }
                return true;
            }
            // Matched case-insensitively in either stream.
            if (!string.IsNullOrEmpty(benign)
                && (stderr.Contains(benign, StringComparison.OrdinalIgnoreCase)
                    || stdout.Contains(benign, StringComparison.OrdinalIgnoreCase)))
            {
                DeviceTrace.Debug($"ExitRouteManager: `{label}` reported '{benign}' — treating as success");
                return true;
            }
            DeviceTrace.Debug($"ExitRouteManager: `{label}` exitCode={process.ExitCode} stderr='{stderr.Trim()}'");
            return false;
        }
        catch (Exception ex)
        {
            // Any launch failure, such as a tool that is not installed, becomes false instead of
            // an exception.
            DeviceTrace.Debug($"ExitRouteManager: `{label}` threw {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>netsh prints a usage message when a sub-command is given a parameter it
    /// doesn't accept, so the output is sniffed for it.</summary>
    private static bool LooksLikeUsageError(string output) =>
        output.Contains("The syntax supplied for this command is not valid", StringComparison.OrdinalIgnoreCase)
        || output.Contains("One or more essential parameters were not entered", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// -NoProfile skips profile scripts, and -NonInteractive makes prompts fail instead of waiting
    /// for input.
    /// </summary>
    private static bool RunPowerShell(string script) =>
        RunOk("powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", script]);
}
