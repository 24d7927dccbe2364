/*
 * Opens the macOS utun kernel-control socket and writes IPv4 packets to it. OpenUtunSocket either
 * returns an open descriptor with the interface name the kernel assigned, or closes the descriptor
 * and rethrows, so the caller owns it only on success. WritePacketAsync rejects empty packets,
 * then checks disposal, the running state and both cancellation tokens. It then sends the 4-byte
 * family header and the packet body in one synchronous writev call that completes before it
 * returns.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace Melmera.Device.Platforms.Mac;

internal sealed partial class MacTunDevice
{
    /// <summary>
    /// Steps 1-4 of the utun bootstrap: opens the kernel-control socket,
    /// resolves the utun control id, connects at the requested unit (or lets
    /// the kernel pick) and reads back the assigned interface name.
    /// </summary>
    private static unsafe int OpenUtunSocket(string requestedName, out string assignedName)
    {
        var fd = MacInterop.Socket(MacInterop.PF_SYSTEM, MacInterop.SOCK_DGRAM, MacInterop.SYSPROTO_CONTROL);
        if (fd < 0)
        {
            var err = Marshal.GetLastWin32Error();
            throw new IOException($"socket(PF_SYSTEM) failed. errno={err} ({MacInterop.DescribeErrno(err)})");
        }

        try
        {
            var info = new MacInterop.CtlInfo();
            // The control name is copied byte by byte into the fixed ctl_name buffer, which
            // CTLIOCGINFO reads to look up ctl_id.
            var nameBytes = Encoding.ASCII.GetBytes(MacInterop.UTUN_CONTROL_NAME);
            for (var i = 0; i < nameBytes.Length; i++)
            {
                info.ctl_name[i] = nameBytes[i];
            }

            if (MacInterop.Ioctl(fd, MacInterop.CTLIOCGINFO, ref info) < 0)
            {
                var err = Marshal.GetLastWin32Error();
                throw new IOException($"ioctl(CTLIOCGINFO) failed. errno={err} ({MacInterop.DescribeErrno(err)})");
            }

            // TryConnect returns errno as a value instead of throwing, so the message here is
            // built from that value directly.
            var connectErr = TryConnect(fd, info.ctl_id, ParsePreferredUnit(requestedName));
            if (connectErr != 0)
            {
                throw new IOException($"connect(utun) failed. errno={connectErr} ({MacInterop.DescribeErrno(connectErr)})");
            }

            assignedName = ReadAssignedName(fd);
            return fd;
        }
        catch
        {
            MacInterop.Close(fd);
            throw;
        }
    }

    /// <summary>Writes one IPv4 packet behind the 4-byte AF_INET header with writev.</summary>
    public unsafe ValueTask WritePacketAsync(ReadOnlyMemory<byte> packet, CancellationToken cancellationToken)
    {
        if (packet.IsEmpty)
        {
            throw new ArgumentException("Packet cannot be empty.", nameof(packet));
        }

        ThrowIfDisposed();
        var (fd, stateToken) = GetRunningState();
        cancellationToken.ThrowIfCancellationRequested();
        stateToken.ThrowIfCancellationRequested();

        // The big-endian AF_INET prefix tells utun the body's address family. Stack memory avoids
        // an allocation for each packet.
        var header = stackalloc byte[PacketPrefixBytes];
        BinaryPrimitives.WriteUInt32BigEndian(new Span<byte>(header, PacketPrefixBytes), MacInterop.AF_INET);
        var span = packet.Span;
        nint written;
        // Pinning keeps the body's address fixed while writev reads from it.
        fixed (byte* body = span)
        {
            var iov = stackalloc MacInterop.Iovec[2];
            iov[0].iov_base = header;
            iov[0].iov_len = PacketPrefixBytes;
            iov[1].iov_base = body;
            iov[1].iov_len = (nuint)span.Length;
            written = MacInterop.WriteV(fd, iov, 2);
        }

        if (written < 0)
        {
            var err = Marshal.GetLastWin32Error();
            DeviceTrace.Warning($"MacTunDevice.Write: writev failed. errno={err} ({MacInterop.DescribeErrno(err)}) name='{Name}'");
            throw new IOException($"writev() to utun failed. errno={err}");
        }

        return ValueTask.CompletedTask;
    }
}
