/*
 * Creates a Linux TUN device inside NetNs.Run and drives one UDP packet out through it and a
 * swapped reply back in. The device is then disposed, created again under the same name, and its
 * link is deleted with the ip tool underneath it. A read then fails with an IOException inside,
 * and the adapter deletion leaves no sysfs entry.
 */
using System.Net;
using System.Net.Sockets;
using Melmera.Device;
using Xunit;

namespace Melmera.Tests;

public class TunDeviceTests
{
    [Fact]
    public void TunDeviceCarriesAPacketEachWayAndCanBeCreatedAgainAfterDelete()
    {
        NetNs.Run(() =>
        {
            var options = new TunDeviceOptions("mtest0", "10.77.0.1", "255.255.255.0", 1400);
            var device = TunDevice.Create(options);
            Assert.Equal("mtest0", device.Name);

            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Parse("10.77.0.1"), 40001));
            socket.ReceiveTimeout = 5000;
            socket.SendTo("ping"u8.ToArray(), new IPEndPoint(IPAddress.Parse("10.77.0.2"), 40002));

            var buffer = new byte[2048];
            int length;
            // Every read is bounded by the same five-second token, even when non-UDP packets are
            // skipped.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                do
                {
                    length = device.ReadPacketAsync(buffer, cts.Token).AsTask().GetAwaiter().GetResult();
                }
                while (buffer[9] != 17); // skip anything but UDP
            }

            // The offsets assume a 20-byte IPv4 header with no options: destination address at 16
            // to 20, UDP header at 20, payload at 28.
            Assert.Equal(new byte[] { 10, 77, 0, 2 }, buffer[16..20]);
            Assert.Equal("ping"u8.ToArray(), buffer[28..length]);

            // Answer with source and destination swapped.
            var reply = buffer[..length];
            buffer[12..16].CopyTo(reply, 16);
            buffer[16..20].CopyTo(reply, 12);
            buffer[20..22].CopyTo(reply, 22);
            buffer[22..24].CopyTo(reply, 20);
            reply[26] = reply[27] = 0; // no UDP checksum
            device.WritePacketAsync(reply, CancellationToken.None).AsTask().GetAwaiter().GetResult();
            var received = new byte[64];
            // The socket gets back just the 4-byte payload, carried by the reply written into the
            // device.
            Assert.Equal(4, socket.Receive(received));
            Assert.Equal("ping"u8.ToArray(), received[..4]);

            device.DisposeAsync().AsTask().GetAwaiter().GetResult();
            // A second device with the same options is created after disposal.
            var again = TunDevice.Create(options);
            // The link deleted underneath the running device: a reader is told why it can read no more.
            using (var ipLinkDel = System.Diagnostics.Process.Start("ip", ["link", "del", "mtest0"]))
            {
                ipLinkDel.WaitForExit();
            }

            var fault = Assert.ThrowsAny<Exception>(() => again.ReadPacketAsync(buffer, CancellationToken.None).AsTask().GetAwaiter().GetResult());
            // The read failure wraps an IOException as its inner exception.
            Assert.IsType<IOException>(fault.InnerException);
            again.DeleteAdapterAsync(CancellationToken.None).AsTask().GetAwaiter().GetResult();
            // After DeleteAdapterAsync the interface's sysfs entry is gone.
            Assert.False(File.Exists("/sys/class/net/mtest0/ifindex"));
        });
    }
}
