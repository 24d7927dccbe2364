using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melmera.Device;

/// <summary>
/// Creates the platform's TUN device. <see cref="Create"/> returns a started
/// device, ready to read and write packets.
/// </summary>
public static class TunDevice
{
    public static ITunDevice Create(TunDeviceOptions options)
    {
#if OS_LINUX || RELEASE_LINUX
        if (OperatingSystem.IsLinux())
        {
            var device = new Platforms.Linux.LinuxTunDevice(options);
            device.Start();
            return device;
        }
#endif
        if (OperatingSystem.IsMacOS())
        {
            var device = new Platforms.Mac.MacTunDevice(options);
            device.Start();
            return device;
        }

        throw new PlatformNotSupportedException("No TUN device is available on this platform.");
    }

    /// <summary>Removes a left-over adapter of the given name, if any.</summary>
    public static ValueTask DeleteAsync(TunDeviceOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
#if OS_LINUX || RELEASE_LINUX
        if (OperatingSystem.IsLinux())
        {
            return Platforms.Linux.LinuxIpConfigurator.DeleteLinkIfExistsAsync(options.AdapterName, cancellationToken);
        }
#endif
        // A utun interface disappears with its control socket: nothing is left to delete.
        return ValueTask.CompletedTask;
    }
}
