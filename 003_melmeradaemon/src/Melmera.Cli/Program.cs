/*
 * Runs the melmera command line: it takes a global --ipc-port, builds a Commands object over a
 * DaemonClient, and passes it the command word and the remaining arguments. Each command first
 * removes its own options and flags from a shared mutable argument list. Anything still left over
 * is then rejected as unexpected before a request goes out. Answers are printed to the given
 * writer, and the result becomes an exit code: 0 on success and 1 on a daemon-side failure, with
 * exceptions mapped to 2 for usage errors, 3 for a stopped daemon and 1 for I/O trouble.
 */
using System.Text.Json;
using Melmera.Daemon;

namespace Melmera.Cli;

/// <summary>melmera: drives the Melmera daemon over its control channel.</summary>
internal static class Program
{
    /// <summary>
    /// Shown after every usage error. The update line's feed comes from the environment variable
    /// read by UpdateCommand, not from the daemon.
    /// </summary>
    private const string Usage = """
        usage: melmera [--ipc-port N] COMMAND
          status | start | stop | logout | networks | telemetry
          login [--auth-key KEY] [--network ID]
          switch NETWORK
          peers [--json] [--status]
          ping TARGET | --all  [-c N] [-t] [--until-direct] [--timeout MS] [-q]
          acls [--json] [FROM TO [PORT/PROTO]]
          configure --debug-logs on|off
          exit-point advertise on|off | use TARGET [--allow-lan] | off
          shadow list TARGET | start TARGET SESSION [--control] [--capture ALGO] | stop ID
          update [--check] [--force] [--version V] [--arch A]   (feed: $MELMERA_UPDATE_FEED)
        """;

    public static Task<int> Main(string[] args) => RunAsync(args, Console.Out, Console.Error);

    /// <summary>
    /// Takes separate writers instead of writing to Console directly, so the whole CLI can run
    /// against captured output; exception types other than the four handled here propagate out.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error)
    {
        // A mutable copy, because TakeOption and TakeFlag remove what they consume and later
        // checks treat whatever remains as positional or unexpected arguments.
        var rest = args.ToList();
        var port = DaemonClient.DefaultPort;
        try
        {
            // Runs before the command word is split off, so --ipc-port is accepted anywhere, e.g.
            // "status --ipc-port 7000" leaves ["status"] and port 7000.
            if (TakeOption(rest, "--ipc-port") is { } portText)
            {
                // A non-numeric port throws FormatException, which the first catch turns into the
                // usage text and exit code 2.
                port = int.Parse(portText);
            }

            if (rest.Count == 0)
            {
                throw new ArgumentException("a command is required");
            }

            // The command word is removed so that each command sees only its own arguments.
            var cli = new Commands(new DaemonClient(port), output);
            var command = rest[0];
            rest.RemoveAt(0);
            return await cli.RunAsync(command, rest);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // ArgumentException and FormatException both mean the input was wrong, so the usage
            // text follows the message and the exit code is 2.
            await error.WriteLineAsync($"melmera: {ex.Message}\n{Usage}");
            return 2;
        }
        catch (DaemonStoppedException ex)
        {
            // The exception message is printed without the "melmera:" prefix, and exit code 3
            // keeps a stopped daemon apart from other I/O failures.
            await error.WriteLineAsync(ex.Message);
            return 3;
        }
        catch (IOException ex)
        {
            await error.WriteLineAsync($"melmera: {ex.Message}");
            return 1;
        }
    }

    /// <summary>Removes "--name VALUE" (or "--name=VALUE") from the arguments and returns the value.</summary>
    internal static string? TakeOption(List<string> args, string name)
    {
        // Only the first match is taken. For ["ping", "-c", "5", "x"] with "-c" it removes two
        // entries, returns "5" and leaves ["ping", "x"].
        for (var i = 0; i < args.Count; i++)
        {
            if (args[i] == name)
            {
                if (i + 1 >= args.Count)
                {
                    throw new ArgumentException($"{name} needs a value");
                }

                var value = args[i + 1];
                args.RemoveRange(i, 2);
                return value;
            }

            // The prefix comparison is ordinal, and "--name=" with nothing after it returns an
            // empty string rather than null.
            if (args[i].StartsWith(name + "=", StringComparison.Ordinal))
            {
                var value = args[i][(name.Length + 1)..];
                args.RemoveAt(i);
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Removes every occurrence of any of the names and reports whether at least one was present,
    /// so a repeated flag such as "-q -q" is accepted silently.
    /// </summary>
    internal static bool TakeFlag(List<string> args, params string[] names)
    {
        return args.RemoveAll(names.Contains) > 0;
    }

    /// <summary>
    /// Case-insensitive through ToLowerInvariant. A null text falls through to the discard arm, so
    /// a missing value throws the same "takes on or off" error.
    /// </summary>
    internal static bool ParseOnOff(string? text, string what) => text?.ToLowerInvariant() switch
    {
        "on" or "true" or "yes" or "1" => true,
        "off" or "false" or "no" or "0" => false,
        _ => throw new ArgumentException($"{what} takes on or off"),
    };
}

/// <summary>The commands; each sends its request(s) and prints the answer.</summary>
internal sealed class Commands(DaemonClient daemon, TextWriter output)
{
    /// <summary>
    /// Built from the generated serializer context's options with indentation turned on; the --json
    /// outputs call GetTypeInfo on it for the types they print.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new(MelmeraJsonSerializerContext.Default.Options) { WriteIndented = true };

    /// <summary>
    /// Commands that take no arguments pass the leftover list to SendAsync, so "status extra" fails
    /// as a usage error before any request is sent.
    /// </summary>
    public async Task<int> RunAsync(string command, List<string> args)
    {
        switch (command)
        {
            case "status":
                return Print(await SendAsync(new DaemonControlRequest { Command = "get_status" }, args), PrintStatus);
            case "start":
            case "stop":
            case "logout":
                return Print(await SendAsync(new DaemonControlRequest { Command = command }, args), r => output.WriteLine(r.Message));
            case "telemetry":
                return Print(await SendAsync(new DaemonControlRequest { Command = "get_telemetry" }, args), PrintTelemetry);
            case "networks":
                return Print(await SendAsync(new DaemonControlRequest { Command = "list_user_networks" }, args), PrintNetworks);
            // Single has already required exactly one argument, so an empty list is passed as the
            // leftovers.
            case "switch":
                return Print(
                    await SendAsync(new DaemonControlRequest { Command = "swap_network", NetworkId = Single(args, "switch NETWORK") }, []),
                    r => output.WriteLine(r.Message));
            case "login":
                return await LoginAsync(args);
            case "peers":
                return await PeersAsync(new PeersListOptions(Program.TakeFlag(args, "--json"), Program.TakeFlag(args, "--status")), args);
            case "ping":
                return await PingAsync(args);
            case "acls":
                // --json is removed first; any remaining words are joined back into the query, and
                // no words at all means list every rule.
                var json = Program.TakeFlag(args, "--json");
                return await AclsAsync(new AclsOptions(json, args.Count == 0 ? null : string.Join(' ', args)));
            case "configure":
                // The value is removed before the leftovers are checked, so "configure
                // --debug-logs off" sends DebugLogs = false.
                var debugLogs = Program.TakeOption(args, "--debug-logs") ?? throw new ArgumentException("configure needs --debug-logs on|off");
                var options = new ConfigureOptions(Program.ParseOnOff(debugLogs, "--debug-logs"));
                return Print(
                    await SendAsync(new DaemonControlRequest { Command = "configure", DebugLogs = options.DebugLogsEnabled }, args),
                    r => output.WriteLine(r.Message));
            case "exit-point":
                return await ExitPointAsync(args);
            case "shadow":
                return await ShadowAsync(args);
            case "update":
                // The update command never talks to the daemon; its options are removed here and
                // any remaining argument is rejected before UpdateCommand runs.
                var update = new UpdateOptions(
                    Program.TakeFlag(args, "--check"),
                    Program.TakeFlag(args, "--force"),
                    Program.TakeOption(args, "--version"),
                    Program.TakeOption(args, "--arch"));
                if (args.Count > 0)
                {
                    throw new ArgumentException($"unexpected argument '{args[0]}'");
                }

                return await new UpdateCommand(output).RunAsync(update);
            default:
                throw new ArgumentException($"unknown command '{command}'");
        }
    }

    /// <summary>
    /// Leftover arguments are rejected before the daemon is contacted, so a usage error never
    /// results in a half-sent command.
    /// </summary>
    private async Task<DaemonControlResponse> SendAsync(DaemonControlRequest request, List<string> unexpected)
    {
        if (unexpected.Count > 0)
        {
            throw new ArgumentException($"unexpected argument '{unexpected[0]}'");
        }

        return await daemon.SendAsync(request);
    }

    /// <summary>Prints a success with <paramref name="print"/>, a failure as "error (code)"; returns the exit code.</summary>
    private int Print(DaemonControlResponse response, Action<DaemonControlResponse> print)
    {
        // A failure prints as, e.g., "error: not logged in (failed)" when the daemon gave no code,
        // and the process exits with 1.
        if (!response.Success)
        {
            output.WriteLine($"error: {response.Error} ({response.Code ?? "failed"})");
            return 1;
        }

        print(response);
        return 0;
    }

    /// <summary>
    /// Requires exactly one positional argument; zero or two both throw with the given usage line.
    /// </summary>
    private static string Single(List<string> args, string usage) =>
        args.Count == 1 ? args[0] : throw new ArgumentException($"usage: melmera {usage}");

    /// <summary>
    /// Empty strings in the snapshot print as "-". The "using exit" line appears only when the
    /// device has an exit-point client id set.
    /// </summary>
    private void PrintStatus(DaemonControlResponse response)
    {
        var s = response.Status!;
        output.WriteLine($"state:      {(s.WantRunning ? "running" : "stopped")}, data plane {(s.IsDataPlaneActive ? "up" : "down")}");
        output.WriteLine($"registered: {(s.IsRegistered ? "yes" : "no")}");
        output.WriteLine($"network:    {(s.NetworkId.Length > 0 ? s.NetworkId : "-")}");
        output.WriteLine($"address:    {(s.AssignedIp.Length > 0 ? s.AssignedIp : "-")}");
        output.WriteLine($"user:       {(s.UserEmail.Length > 0 ? s.UserEmail : "-")}");
        output.WriteLine($"peers:      {s.ConnectableDevices.Count} ({s.ConnectableDevices.Count(d => d.Online)} online)");
        output.WriteLine(
            $"exit point: advertised={Yes(s.ExitPointAdvertised)} approved={Yes(s.ExitPointApproved)} " +
            $"forwarding={Yes(s.ExitPointForwardingActive)}");
        if (s.ExitPointClientId.Length > 0)
        {
            output.WriteLine(
                $"using exit: {s.ExitPointName} ({s.ExitPointIp}) routes={Yes(s.ExitPointRoutesActive)} " +
                $"mandatory={Yes(s.ExitPointMandatory)} fail-open={Yes(s.ExitPointFailOpen)} allow-lan={Yes(s.ExitPointAllowLan)}");
        }

        output.WriteLine($"auto-update: {(s.AutoUpdateEnabled ? "on" : "off")}");
    }

    private static string Yes(bool value) => value ? "yes" : "no";

    private void PrintTelemetry(DaemonControlResponse response)
    {
        // Peer rows use fixed column widths, and a peer without a measured latency shows "-".
        var t = response.Telemetry!;
        output.WriteLine($"{t.NameInNetwork} ({t.DnsFqdn}) in {t.NetworkName} [{t.NetworkId}]");
        output.WriteLine(
            $"relay {t.RelayEndpoint} {(t.RelayConnected ? "connected" : "not connected")}, " +
            $"udp port {t.LocalUdpPort}, nat {t.LocalNatType}, fingerprint {t.LocalFingerprint}");
        output.WriteLine($"local endpoints: {string.Join(", ", t.LocalEndpoints)}");
        foreach (var peer in t.Peers)
        {
            output.WriteLine(
                $"  {peer.PeerName,-20} {peer.OverlayIp,-15} {peer.PathState,-12} {peer.Transport,-5} " +
                $"{peer.TransportEndpoint,-22} {(peer.LatencyMs is { } ms ? $"{ms} ms" : "-")}");
        }
    }

    private void PrintNetworks(DaemonControlResponse response)
    {
        // A response without memberships prints nothing; the active membership is marked with "*".
        foreach (var network in response.Memberships ?? [])
        {
            output.WriteLine(
                $"{(network.IsActive ? "*" : " ")} {network.NetworkId,-14} {network.NetworkName,-16} " +
                $"{network.NameInNetwork,-16} {network.AssignedIp,-15} {network.Status}");
        }
    }

    private async Task<int> LoginAsync(List<string> args)
    {
        var authKey = Program.TakeOption(args, "--auth-key");
        var networkId = Program.TakeOption(args, "--network");
        // With an auth key, login is a single request. Without one, the link flow below asks for a
        // URL and then polls.
        if (authKey is not null)
        {
            return Print(await SendAsync(new DaemonControlRequest { Command = "login_with_auth_key", AuthKey = authKey, NetworkId = networkId }, args),
                r => output.WriteLine($"Logged in to {r.Status?.NetworkId} as {r.Login?.NameInNetwork} ({r.Status?.AssignedIp})."));
        }

        // The leftovers are checked here, so the polling requests below can call the daemon
        // directly.
        var link = await SendAsync(new DaemonControlRequest { Command = "login_via_link" }, args);
        if (Print(link, r => output.WriteLine($"To log in, open {r.Login!.LoginUrl} (code {r.Login.LoginCode}).")) != 0)
        {
            return 1;
        }

        // If the daemon gives no expiry, the CLI waits 10 minutes from now, which is about 300
        // polls at two-second intervals.
        var expiresAt = link.Login!.ExpiresAtUtc ?? DateTimeOffset.UtcNow.AddMinutes(10);
        while (DateTimeOffset.UtcNow < expiresAt)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            var status = (await daemon.SendAsync(new DaemonControlRequest { Command = "get_status" })).Status;
            // Login counts as done only when the status has both a network id and a user email. A
            // missing status or a failed poll simply waits for the next round.
            if (status is { NetworkId.Length: > 0 } && status.UserEmail.Length > 0)
            {
                output.WriteLine($"Logged in to {status.NetworkId} as {status.UserEmail} ({status.AssignedIp}).");
                return 0;
            }
        }

        output.WriteLine("The login link expired.");
        return 1;
    }

    private async Task<int> PeersAsync(PeersListOptions options, List<string> args)
    {
        var response = await SendAsync(new DaemonControlRequest { Command = "get_status" }, args);
        return Print(response, r =>
        {
            var devices = r.Status!.ConnectableDevices;
            // JSON mode prints the raw device list with the indented options and skips the table.
            if (options.JsonOutput)
            {
                output.WriteLine(JsonSerializer.Serialize(devices, Indented.GetTypeInfo(typeof(List<DaemonConnectableDeviceSnapshot>))));
                return;
            }

            foreach (var device in devices)
            {
                var line = $"{device.ComputerName,-20} {device.AssignedIp,-15} {(device.Online ? "online" : "offline"),-8}" +
                    $"{(device.ExitPoint ? " exit-point" : string.Empty)}";
                // Connection details are added only with --status and only for devices whose
                // status the daemon reported.
                if (options.IncludeStatuses && device.ConnectionStatus is { } status)
                {
                    line += $" {status.State} {status.Endpoint} {status.RoundTripTimeMilliseconds:0.##} ms";
                }

                output.WriteLine(line);
            }
        });
    }

    private async Task<int> PingAsync(List<string> args)
    {
        var count = Program.TakeOption(args, "-c");
        var timeout = Program.TakeOption(args, "--timeout");
        // Options are removed before the target is read. The defaults are 4 attempts and a 3000 ms
        // timeout, and a non-numeric count or timeout becomes a usage error through
        // FormatException.
        var options = new PingOptions(
            string.Empty,
            Program.TakeFlag(args, "--all"),
            Program.TakeFlag(args, "-t"),
            count is null ? 4 : int.Parse(count),
            Program.TakeFlag(args, "-q"),
            timeout is null ? 3000 : int.Parse(timeout),
            Program.TakeFlag(args, "--until-direct"));
        List<PingTarget> targets;
        // With --all the targets come from get_status, one per connectable device, each addressed
        // by its assigned IP. Leftover words are rejected by SendAsync.
        if (options.PingAll)
        {
            var status = (await SendAsync(new DaemonControlRequest { Command = "get_status" }, args)).Status!;
            targets = status.ConnectableDevices.Select(d => new PingTarget(d.AssignedIp, d.ComputerName, d.AssignedIp)).ToList();
        }
        else
        {
            var target = Single(args, "ping TARGET");
            targets = [new PingTarget(target, target, string.Empty)];
        }

        // --all with no devices counts as a failure, so the command exits 1 without pinging
        // anything.
        var failed = targets.Count == 0;
        foreach (var target in targets)
        {
            var summary = new PingSummary(target);
            // With -t the loop has no upper bound and runs until an error or until --until-direct
            // stops it.
            for (var i = 0; options.RepeatIndefinitely || i < options.Count; i++)
            {
                // The one-second pause comes between attempts, never before the first one.
                if (i > 0)
                {
                    await Task.Delay(1000);
                }

                var response = await daemon.SendAsync(new DaemonControlRequest
                {
                    Command = "ping",
                    Target = target.RequestTarget,
                    TimeoutMilliseconds = options.TimeoutMilliseconds,
                });
                if (response.Success && response.Ping is { } ping)
                {
                    summary.RecordSuccess(ping);
                    if (!options.OnlyResults)
                    {
                        output.WriteLine(
                            $"reply from {ping.DisplayName} ({ping.AssignedIp}): time={ping.RoundTripTimeMilliseconds:0.##} ms " +
                            $"via {ping.TransportKind} {ping.TransportEndpoint}");
                    }

                    // --until-direct stops this target's loop at the first reply counted as
                    // direct; relayed replies keep it going.
                    if (options.UntilDirect && summary.P2pCount > 0)
                    {
                        break;
                    }
                }
                else if (response.Code is "timeout")
                {
                    // Timeouts are only counted and the loop goes on. Any other error ends the
                    // whole command at once with exit 1, skipping the remaining targets and
                    // summaries.
                    summary.RecordTimeout();
                    if (!options.OnlyResults)
                    {
                        output.WriteLine($"no reply from {target.DisplayTarget}: {response.Error}");
                    }
                }
                else
                {
                    output.WriteLine($"error: {response.Error} ({response.Code})");
                    return 1;
                }
            }

            output.WriteLine(
                $"{summary.DisplayName} ({summary.AssignedIp}): {summary.P2pCount} direct, {summary.RelayCount} relayed, " +
                $"{summary.TimeoutCount} lost, average {summary.GetAverageRoundTripTimeText()}");
            // A target fails if it never replied, or if --until-direct was given and no reply was
            // direct. For example, 4 attempts with 2 relayed and 2 lost passes unless
            // --until-direct is set.
            failed |= summary.P2pCount + summary.RelayCount == 0 || (options.UntilDirect && summary.P2pCount == 0);
        }

        return failed ? 1 : 0;
    }

    private async Task<int> AclsAsync(AclsOptions options)
    {
        var response = await daemon.SendAsync(new DaemonControlRequest { Command = "get_acls" });
        // A failed answer goes through Print, so it prints the error and returns exit code 1.
        if (!response.Success || response.Acls is not { } acls)
        {
            return Print(response, _ => { });
        }

        // Without a query, every network's inbound rules are listed, or the whole snapshot is
        // dumped when --json is set.
        if (options.Query is null)
        {
            if (options.JsonOutput)
            {
                output.WriteLine(JsonSerializer.Serialize(acls, Indented.GetTypeInfo(typeof(DaemonAclSnapshot))));
                return 0;
            }

            foreach (var network in acls.Networks)
            {
                output.WriteLine($"{network.NetworkName} [{network.NetworkId}]");
                foreach (var rule in AclQueryEvaluator.ParseRules(network.InboundRules))
                {
                    output.WriteLine(
                        $"  {rule.Action.ToString().ToLowerInvariant(),-6} {rule.Name}: {string.Join(',', rule.SourceSelectors)} " +
                        $"-> {string.Join(',', rule.DestinationSelectors)} ports {string.Join(',', rule.Ports)} " +
                        $"proto {string.Join(',', rule.Protocols)}{(rule.Enabled ? string.Empty : " (disabled)")}");
                }
            }

            return 0;
        }

        // For example "laptop server 443/tcp" gives three parts. Only the first network in the
        // snapshot is queried, and having no network is reported before the part count is checked.
        var parts = options.Query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var net = acls.Networks.FirstOrDefault() ?? throw new IOException("This device has no network to query.");
        if (parts.Length is < 2 or > 3)
        {
            throw new ArgumentException("an ACL query is FROM TO [PORT/PROTO]");
        }

        var from = AclQueryEvaluator.ResolveIdentity(parts[0], net) ?? throw new ArgumentException($"no member '{parts[0]}'");
        var to = AclQueryEvaluator.ResolveIdentity(parts[1], net) ?? throw new ArgumentException($"no member '{parts[1]}'");
        var candidate = AclQueryEvaluator.ParseCandidate(parts.Length == 3 ? parts[2] : null) ?? throw new ArgumentException($"'{parts[2]}' is not PORT/PROTO");
        // Traffic to this device is judged by its inbound rules. Traffic to any other member is
        // judged by the outbound rules.
        var rules = AclQueryEvaluator.ParseRules(to.AssignedIp == net.Self.AssignedIp ? net.InboundRules : net.OutboundRules);
        var result = AclQueryEvaluator.Evaluate(rules, from, to, candidate);
        if (options.JsonOutput)
        {
            output.WriteLine(JsonSerializer.Serialize(
                new DaemonAclQueryOutput { Acls = acls, Query = result },
                Indented.GetTypeInfo(typeof(DaemonAclQueryOutput))));
        }
        else
        {
            output.WriteLine($"{(result.Allowed ? "allowed" : "denied")}: {result.MatchReason}");
        }

        return 0;
    }

    private async Task<int> ExitPointAsync(List<string> args)
    {
        var action = args.Count > 0 ? args[0] : throw new ArgumentException("exit-point needs advertise, use or off");
        args.RemoveAt(0);
        switch (action)
        {
            case "advertise":
                // The on/off value is normalised and sent as the text "on" or "off" in Target.
                var enabled = Program.ParseOnOff(Single(args, "exit-point advertise on|off"), "advertise");
                return Print(
                    await daemon.SendAsync(new DaemonControlRequest { Command = "exit_point_advertise", Target = enabled ? "on" : "off" }),
                    r => output.WriteLine(r.Message ?? "done"));
            case "use":
                var allowLan = Program.TakeFlag(args, "--allow-lan");
                // --allow-lan is removed before Single, otherwise it would count as a second
                // positional argument.
                var options = new ExitPointUseOptions(Single(args, "exit-point use TARGET [--allow-lan]"), allowLan);
                return Print(
                    await daemon.SendAsync(new DaemonControlRequest { Command = "exit_point_use", Target = options.Target }),
                    r => output.WriteLine(r.Message ?? "done"));
            case "off":
                return Print(await SendAsync(new DaemonControlRequest { Command = "exit_point_off" }, args), r => output.WriteLine(r.Message ?? "done"));
            default:
                throw new ArgumentException($"unknown exit-point action '{action}'");
        }
    }

    /// <summary>
    /// The action word is removed before the action's own arguments are parsed.
    /// </summary>
    private async Task<int> ShadowAsync(List<string> args)
    {
        var action = args.Count > 0 ? args[0] : throw new ArgumentException("shadow needs list, start or stop");
        args.RemoveAt(0);
        switch (action)
        {
            case "list":
                return Print(
                    await daemon.SendAsync(new DaemonControlRequest { Command = "shadow_list_sessions", Target = Single(args, "shadow list TARGET") }),
                    PrintShadow);
            case "start":
                // Both options are removed first, so what remains must be exactly TARGET and a
                // SESSION that parses as an unsigned 32-bit number.
                var control = Program.TakeFlag(args, "--control");
                var capture = Program.TakeOption(args, "--capture");
                if (args.Count != 2 || !uint.TryParse(args[1], out var session))
                {
                    throw new ArgumentException("usage: melmera shadow start TARGET SESSION [--control] [--capture ALGO]");
                }

                return Print(await daemon.SendAsync(new DaemonControlRequest
                {
                    Command = "shadow_start",
                    Target = args[0],
                    ShadowTargetSessionId = session,
                    ShadowWantControl = control,
                    ShadowCaptureAlgorithm = capture,
                }), PrintShadow);
            case "stop":
                // The shadow session id is parsed as a 64-bit unsigned number, unlike the 32-bit
                // target session used by start.
                var id = ulong.TryParse(Single(args, "shadow stop ID"), out var parsed)
                    ? parsed
                    : throw new ArgumentException("a shadow session id is a number");
                return Print(
                    await daemon.SendAsync(new DaemonControlRequest { Command = "shadow_stop", ShadowSessionId = id }),
                    r => output.WriteLine(r.Message ?? "stopped"));
            default:
                throw new ArgumentException($"unknown shadow action '{action}'");
        }
    }

    private void PrintShadow(DaemonControlResponse response)
    {
        var shadow = response.Shadow!;
        // List and start answers share one snapshot. A nonzero ShadowSessionId means a session was
        // started; zero means the answer is a permission check and a session list.
        if (shadow.ShadowSessionId != 0)
        {
            output.WriteLine(
                $"shadow session {shadow.ShadowSessionId}: {shadow.Width}x{shadow.Height}, " +
                $"control {(shadow.ControlGranted ? "granted" : "not granted")}, view pipe {shadow.ViewPipeName}");
            return;
        }

        if (!shadow.Allowed)
        {
            output.WriteLine($"not allowed: {shadow.DenyReason}");
            return;
        }

        output.WriteLine(
            $"allowed (control {(shadow.ControlAllowed ? "allowed" : "not allowed")}, " +
            $"consent {(shadow.ConsentRequired ? "required" : "not required")})");
        foreach (var session in shadow.Sessions)
        {
            output.WriteLine($"  {session.SessionId,5} {session.SessionType,-10} {session.UserName,-20} {session.State}");
        }
    }
}
