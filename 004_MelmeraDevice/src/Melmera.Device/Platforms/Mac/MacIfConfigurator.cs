using System.Diagnostics;
using System.Net;
using System.Runtime.Versioning;

namespace Melmera.Device.Platforms.Mac;

/// <summary>
/// Configures a freshly-created macOS utun with an IPv4 address + /prefix
/// + MTU via the `ifconfig` and `route` command-line tools, which are the
/// canonical interface on macOS for this kind of administrative work. We
/// shell out rather than calling SIOCAIFADDR / SIOCSIFADDR through P/Invoke
/// because the variadic ioctl ABI on Apple silicon is fragile and
/// `ifconfig` already does all of this and more.
///
/// The helper assumes the daemon is running with sufficient privileges to
/// modify network configuration — which the daemon already requires for
/// the utun control-socket open. Failure to start the binaries, or a non-
/// zero exit code, surfaces as an InvalidOperationException with the captured
/// stderr so the operator can see what the tool actually complained about.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacIfConfigurator
{
    /// <summary>
    /// Assigns <paramref name="ipAddress"/>/<paramref name="prefixLength"/>
    /// to <paramref name="interfaceName"/>, sets its MTU, brings it up,
    /// and installs a network route for the subnet described by
    /// <paramref name="subnetMask"/> via that interface.
    ///
    /// Commands emitted (in order):
    ///
    ///   ifconfig &lt;iface&gt; inet6 ifdisabled                      (best effort)
    ///   ifconfig &lt;iface&gt; inet &lt;ip&gt; &lt;ip&gt; netmask &lt;mask&gt; mtu &lt;mtu&gt; up
    ///   route -q -n delete -net &lt;network&gt;/&lt;prefix&gt;             (best effort)
    ///   route -q -n add -net &lt;network&gt;/&lt;prefix&gt; -interface &lt;iface&gt;
    ///
    /// The local address is also given as the peer address on the inet line;
    /// the host owns the only address on the synthetic link.
    /// </summary>
    public static void Configure(string interfaceName, string ipAddress, string subnetMask, int prefixLength, uint mtu)
    {
        DeviceTrace.Info($"MacIfConfigurator.Configure: dev={interfaceName} addr={ipAddress}/{prefixLength} mtu={mtu}");

        // macOS auto-configures each fresh utun with an IPv6 link-local
        // address. Only IPv4 is carried over this interface, so IPv6 is
        // disabled per interface. Failure is *not* fatal: the `ifdisabled`
        // knob may not be honoured on every system — we log and move on.
        TryRunTool("ifconfig", new[] { interfaceName, "inet6", "ifdisabled" });

        // `up` is mandatory: a freshly-cloned utun starts down and the
        // kernel will silently drop everything we write through it.
        RunTool(
            "ifconfig",
            new[]
            {
                interfaceName,
                "inet",
                ipAddress,
                ipAddress,
                "netmask",
                subnetMask,
                "mtu",
                mtu.ToString(),
                "up"
            });

        // Install a route to our subnet via this interface. macOS does not
        // install one for utun on its own, so without it other addresses in
        // the subnet are unreachable. Using `-net` (rather than `-host`)
        // covers the whole subnet. `-q` suppresses the success chatter;
        // `-n` skips reverse DNS lookup on `route`'s own report. A stale
        // route is removed first; an "already exists" answer on add is
        // treated as success.
        var network = NetworkAddress(ipAddress, subnetMask);
        var cidr = $"{network}/{prefixLength}";
        // This runs only after the address step succeeded. RunTool throws on a non-zero exit,
        // which aborts Configure before any route is touched.
        TryRunTool("route", new[] { "-q", "-n", "delete", "-net", cidr });
        // The "File exists" match is case-insensitive and checks stdout as well as stderr; any
        // other non-zero exit throws.
        RunToolAllowing("route", new[] { "-q", "-n", "add", "-net", cidr, "-interface", interfaceName }, "File exists");
        DeviceTrace.Info($"MacIfConfigurator.Configure: dev={interfaceName} configured, route {cidr} installed");
    }

    /// <summary>
    /// Computes the network base (first IP in the subnet) as a dotted-quad
    /// string by AND-ing the address with the mask.
    /// </summary>
    private static string NetworkAddress(string ipAddress, string subnetMask)
    {
        // Both strings must parse as IP addresses, or Parse throws FormatException. Only the first
        // four bytes are used, so IPv4 input is assumed.
        var ip = IPAddress.Parse(ipAddress).GetAddressBytes();
        var mask = IPAddress.Parse(subnetMask).GetAddressBytes();
        var network = new byte[4];
        for (var i = 0; i < 4; i++)
        {
            network[i] = (byte)(ip[i] & mask[i]);
        }

        return new IPAddress(network).ToString();
    }

    private static void RunTool(string tool, string[] args)
    {
        // Callers rely on this throwing: once it does, none of Configure's later steps run.
        var invocation = RunToolRaw(tool, args);
        if (invocation.ExitCode != 0)
        {
            DeviceTrace.Warning(
                $"MacIfConfigurator: `{tool} {string.Join(' ', args)}` failed. exitCode={invocation.ExitCode} stderr='{invocation.Stderr.Trim()}'");
            throw new InvalidOperationException(
                $"`{tool} {string.Join(' ', args)}` failed. " +
                $"exitCode={invocation.ExitCode} stderr='{invocation.Stderr.Trim()}'");
        }
    }

    /// <summary>
    /// The thrown message carries only stderr, even though the fragment check below also looks at
    /// stdout.
    /// </summary>
    private static void RunToolAllowing(string tool, string[] args, string benignStderrFragment)
    {
        // Some tools (macOS route(8) is the canonical example) write
        // "File exists" to stdout or stderr and exit non-zero when the
        // entry is already present. This helper tolerates that provided the
        // failure output contains the expected fragment, so idempotent
        // "install or replace" operations succeed silently across process
        // restarts.
        var invocation = RunToolRaw(tool, args);
        if (invocation.ExitCode == 0)
        {
            return;
        }
        if (invocation.Stderr.Contains(benignStderrFragment, StringComparison.OrdinalIgnoreCase) ||
            invocation.Stdout.Contains(benignStderrFragment, StringComparison.OrdinalIgnoreCase))
        {
            DeviceTrace.Debug(
                $"MacIfConfigurator: `{tool} {string.Join(' ', args)}` reported '{benignStderrFragment}' — treating as success");
            return;
        }
        DeviceTrace.Warning(
            $"MacIfConfigurator: `{tool} {string.Join(' ', args)}` failed. exitCode={invocation.ExitCode} stderr='{invocation.Stderr.Trim()}'");
        throw new InvalidOperationException(
            $"`{tool} {string.Join(' ', args)}` failed. " +
            $"exitCode={invocation.ExitCode} stderr='{invocation.Stderr.Trim()}'");
    }

    /// <summary>
    /// Every exception is swallowed, including a failure to start the tool, so a missing binary
    /// here shows up only as a debug log line.
    /// </summary>
    private static void TryRunTool(string tool, string[] args)
    {
        // Best-effort variant — used for cleanup and for steps that are
        // expected to fail in some configurations without that being a
        // real error (e.g. `route delete` when the route isn't there yet,
        // which is the common case on a fresh host).
        try
        {
            var invocation = RunToolRaw(tool, args);
            if (invocation.ExitCode != 0)
            {
                DeviceTrace.Debug(
                    $"MacIfConfigurator: best-effort `{tool} {string.Join(' ', args)}` exitCode={invocation.ExitCode} stderr='{invocation.Stderr.Trim()}' (ignored)");
            }
        }
        catch (Exception ex)
        {
            DeviceTrace.Debug(
                $"MacIfConfigurator: best-effort `{tool} {string.Join(' ', args)}` threw {ex.GetType().Name}: {ex.Message} (ignored)");
        }
    }

    /// <summary>
    /// Returns the exit code and the full output without judging them; each caller decides what
    /// counts as failure.
    /// </summary>
    private static ToolResult RunToolRaw(string tool, string[] args)
    {
        var invocationString = $"{tool} {string.Join(' ', args)}";
        DeviceTrace.Debug($"MacIfConfigurator: launching `{invocationString}`");

        // UseShellExecute must be false for the redirection below. FileName is a bare name
        // resolved through PATH, which is why a start failure hints at /sbin and /usr/sbin.
        var startInfo = new ProcessStartInfo
        {
            FileName = tool,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each element as exactly one argument with no shell parsing, so
        // values are never split or quote-interpreted.
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        Process process;
        try
        {
            process = Process.Start(startInfo)!;
        }
        catch (Exception ex)
        {
            DeviceTrace.Error(
                $"MacIfConfigurator: Process.Start failed for `{invocationString}` — {ex.GetType().Name}: {ex.Message}. " +
                "Hint: ensure /sbin and /usr/sbin are on the daemon's PATH.");
            throw new InvalidOperationException(
                $"Failed to start `{invocationString}`.",
                ex);
        }

        if (process is null)
        {
            DeviceTrace.Error($"MacIfConfigurator: Process.Start returned null for `{invocationString}`");
            throw new InvalidOperationException($"Failed to start `{invocationString}`.");
        }

        using (process)
        {
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            // Both streams are read to the end before the wait, so ExitCode is valid when it is
            // read below.
            process.WaitForExit();
            var extra = string.IsNullOrEmpty(stdout) ? "" : $" stdout='{stdout.Trim()}'";
            extra += string.IsNullOrEmpty(stderr) ? "" : $" stderr='{stderr.Trim()}'";
            DeviceTrace.Debug($"MacIfConfigurator: `{invocationString}` exited code={process.ExitCode}{extra}");
            return new ToolResult(process.ExitCode, stdout, stderr);
        }
    }

    /// <summary>
    /// Stdout and Stderr are never null, because ReadToEnd returns an empty string when there is no
    /// output.
    /// </summary>
    private readonly record struct ToolResult(int ExitCode, string Stdout, string Stderr);
}
