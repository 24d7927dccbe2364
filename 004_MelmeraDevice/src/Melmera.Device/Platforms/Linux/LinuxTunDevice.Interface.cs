#if OS_LINUX || RELEASE_LINUX
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Melmera.Device.Platforms.Linux;

internal sealed partial class LinuxTunDevice
{
    /// <summary>
    /// Attaches <paramref name="fd"/> to a TUN interface (IFF_TUN | IFF_NO_PI:
    /// bare IP packets) with TUNSETIFF and returns the name the kernel gave it.
    /// The fd stays blocking: the receive loop relies on blocking reads.
    /// </summary>
    private static unsafe string ConfigureTunInterface(int fd, string requestedName)
    {
        var ifr = new LibcInterop.Ifreq { ifr_flags = (short)(LibcInterop.IFF_TUN | LibcInterop.IFF_NO_PI) };
        var nameBytes = Encoding.ASCII.GetBytes(requestedName);
        for (int i = 0; i < nameBytes.Length && i < 15; i++)
        {
            ifr.ifr_name[i] = nameBytes[i];
        }

        if (LibcInterop.Ioctl(fd, LibcInterop.TUNSETIFF, ref ifr) < 0)
        {
            int errno = Marshal.GetLastWin32Error();
            DeviceTrace.Error(
                $"LinuxTunDevice: ioctl(TUNSETIFF, '{requestedName}') failed. errno={errno} ({LibcInterop.DescribeErrno(errno)})");
            throw new IOException($"ioctl(TUNSETIFF) failed. errno={errno}");
        }

        return ReadIfName(ref ifr);
    }
}
#endif
