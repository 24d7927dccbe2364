#if OS_LINUX || RELEASE_LINUX
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Melmera.Device.Platforms.Linux;

/// <summary>
/// Applies IP configuration to a Linux kernel interface via the iproute2
/// CLI (<c>ip</c>). Chosen over direct netlink because iproute2 is present on
/// every target distro (Debian, Ubuntu, Alpine, RHEL, Arch).
///
/// <para>
/// Every call uses <see cref="ProcessStartInfo.ArgumentList"/> with one argv
/// per logical parameter (no shell interpretation, no quoting). The adapter
/// name is never expanded by a shell and therefore cannot break the command.
/// </para>
/// </summary>
[SupportedOSPlatform("linux")]
internal static class LinuxIpConfigurator
{
    /// <summary>
    /// Idempotent configure: flushes stale addresses, assigns the address,
    /// sets the MTU, and brings the link up. Every step is logged through
    /// <see cref="DeviceTrace"/> so a captured trace fully describes what the
    /// kernel ended up with. Each step runs as its own <c>ip</c> subprocess
    /// rather than a chained <c>sh -c</c>: the orchestration lives in C#.
    /// </summary>
    public static void Configure(string interfaceName, string ipAddress, int prefixLength, uint mtu)
    {
        DeviceTrace.Info(
            $"LinuxIpConfigurator.Configure: dev={interfaceName} " +
            $"addr={ipAddress}/{prefixLength} mtu={mtu}");

        // Flush any stale address that might have been left on the link if a
        // prior configuration failed half-way. Tolerating failure here keeps
        // a fresh daemon start after an un-clean shutdown from wedging.
        TryRunIp("addr", "flush", "dev", interfaceName);
        RunIp("addr", "add", $"{ipAddress}/{prefixLength}", "dev", interfaceName);
        RunIp("link", "set", "dev", interfaceName, "mtu", mtu.ToString());

        // Noise reduction: IPv6 RAs on the TUN can stall startup and our
        // mesh does not need IPv6. Best-effort — some images have
        // ipv6.disable=1 on the cmdline and the sysctl path is missing.
        TryDisableIpv6OnInterface(interfaceName);

        // Bring the link up last.
        RunIp("link", "set", "dev", interfaceName, "up");

        DeviceTrace.Info(
            $"LinuxIpConfigurator.Configure: dev={interfaceName} configured and link is up");
    }

    private static void TryDisableIpv6OnInterface(string interfaceName)
    {
        string sysctlPath =
            $"/proc/sys/net/ipv6/conf/{interfaceName}/disable_ipv6";
        try
        {
            if (System.IO.File.Exists(sysctlPath))
            {
                System.IO.File.WriteAllText(sysctlPath, "1\n");
                DeviceTrace.Debug(
                    $"LinuxIpConfigurator: disabled IPv6 on {interfaceName} via {sysctlPath}");
            }
            else
            {
                DeviceTrace.Debug(
                    $"LinuxIpConfigurator: {sysctlPath} not present; skipping IPv6 disable");
            }
        }
        catch (Exception ex)
        {
            // Non-fatal: mesh works either with or without IPv6 on the TUN.
            DeviceTrace.Debug(
                $"LinuxIpConfigurator: best-effort IPv6 disable on {interfaceName} failed " +
                $"({ex.GetType().Name}: {ex.Message}); proceeding anyway");
        }
    }

    /// <summary>
    /// Deletes the named kernel interface.
    /// Missing interface is treated as a soft-success so the caller can
    /// unconditionally invoke this on shutdown.
    /// </summary>
    public static ValueTask DeleteLinkIfExistsAsync(string interfaceName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DeviceTrace.Debug($"LinuxIpConfigurator.DeleteLinkIfExistsAsync: dev={interfaceName}");
        var result = RunIpRaw("link", "delete", interfaceName);
        if (result.ExitCode == 0)
        {
            DeviceTrace.Info($"LinuxIpConfigurator: deleted link {interfaceName}");
            return ValueTask.CompletedTask;
        }

        // A missing-device diagnostic is the expected soft-success:
        // no interface to clean up.
        if (LooksLikeMissingDevice(result.Stderr))
        {
            DeviceTrace.Debug(
                $"LinuxIpConfigurator: link {interfaceName} did not exist — nothing to delete");
            return ValueTask.CompletedTask;
        }

        DeviceTrace.Warning(
            $"LinuxIpConfigurator: `ip link delete {interfaceName}` exitCode={result.ExitCode} " +
            $"stderr='{result.Stderr.Trim()}'");
        throw new InvalidOperationException(
            $"`ip link delete {interfaceName}` failed. exitCode={result.ExitCode} " +
            $"stderr='{result.Stderr.Trim()}'");
    }

    /// <summary>
    /// Runs an ip(1) command and throws an <see cref="InvalidOperationException"/>
    /// on non-zero exit. Stderr is captured and bubbled up in the exception.
    /// </summary>
    private static void RunIp(params string[] args)
    {
        var result = RunIpRaw(args);
        if (result.ExitCode != 0)
        {
            DeviceTrace.Warning(
                $"LinuxIpConfigurator: `ip {string.Join(' ', args)}` failed. " +
                $"exitCode={result.ExitCode} stderr='{result.Stderr.Trim()}'");
            throw new InvalidOperationException(
                $"`ip {string.Join(' ', args)}` failed. " +
                $"exitCode={result.ExitCode} stderr='{result.Stderr.Trim()}'");
        }
    }

    /// <summary>
    /// Tolerates non-zero exit (e.g. an <c>addr flush</c> against an unset
    /// interface). Used for cleanup paths where idempotency is more important
    /// than fail-fast detection.
    /// </summary>
    private static void TryRunIp(params string[] args)
    {
        try
        {
            var result = RunIpRaw(args);
            if (result.ExitCode != 0)
            {
                DeviceTrace.Debug(
                    $"LinuxIpConfigurator: best-effort `ip {string.Join(' ', args)}` " +
                    $"exitCode={result.ExitCode} stderr='{result.Stderr.Trim()}' (ignored)");
            }
        }
        catch (Exception ex)
        {
            DeviceTrace.Debug(
                $"LinuxIpConfigurator: best-effort `ip {string.Join(' ', args)}` threw " +
                $"{ex.GetType().Name}: {ex.Message} (ignored)");
        }
    }

    /// <summary>
    /// Invokes ip(1) with one argv element per supplied parameter and returns
    /// the captured exit code / stdout / stderr. Kept separate from the
    /// throw-on-failure wrappers so callers can branch on non-zero codes
    /// (see <see cref="DeleteLinkIfExistsAsync"/>).
    /// </summary>
    private static IpResult RunIpRaw(params string[] args)
    {
        var command = "ip " + string.Join(' ', args);
        DeviceTrace.Debug($"LinuxIpConfigurator: launching `{command}`");

        var psi = new ProcessStartInfo
        {
            FileName = "ip",
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
        };
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        Process? process;
        try
        {
            process = Process.Start(psi);
        }
        catch (Exception ex)
        {
            DeviceTrace.Error(
                $"LinuxIpConfigurator: Process.Start failed for `{command}` — " +
                $"{ex.GetType().Name}: {ex.Message}. " +
                $"Hint: install the 'iproute2' package and ensure /sbin and /usr/sbin " +
                $"are on the service PATH.");
            throw new InvalidOperationException(
                $"Failed to start `{command}`. Is iproute2 installed and on PATH?", ex);
        }

        if (process is null)
        {
            DeviceTrace.Error($"LinuxIpConfigurator: Process.Start returned null for `{command}`");
            throw new InvalidOperationException(
                $"Failed to start `{command}`. Is iproute2 installed?");
        }

        using (process)
        {
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();

            DeviceTrace.Debug($"LinuxIpConfigurator: `{command}` exited code={process.ExitCode}"
                + (string.IsNullOrEmpty(stdout) ? "" : $" stdout='{stdout.Trim()}'")
                + (string.IsNullOrEmpty(stderr) ? "" : $" stderr='{stderr.Trim()}'"));

            return new IpResult(process.ExitCode, stdout, stderr);
        }
    }

    /// <summary>
    /// Recognises the iproute2 "nothing to delete" diagnostics
    /// (<c>Cannot find device</c>, <c>does not exist</c>, <c>No such device</c>),
    /// compared with <see cref="StringComparison.OrdinalIgnoreCase"/>.
    /// </summary>
    private static bool LooksLikeMissingDevice(string stderr)
    {
        return stderr.Contains("Cannot find device", StringComparison.OrdinalIgnoreCase)
            || stderr.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
            || stderr.Contains("No such device", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exit metadata and captured output from a single iproute2 invocation.
    /// </summary>
    private readonly record struct IpResult(int ExitCode, string Stdout, string Stderr);
}
#endif
