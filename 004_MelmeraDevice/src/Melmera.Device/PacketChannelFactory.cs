using System.Buffers;
using System.Threading.Channels;

namespace Melmera.Device;

/// <summary>A packet read from the kernel, in a buffer rented from <see cref="ArrayPool{T}.Shared"/>.</summary>
internal readonly record struct ReceivedPacket(byte[] Buffer, int Length);

/// <summary>
/// The channel between a device's receive thread and ReadPacketAsync.
/// The receive loops stop on a failed TryWrite, so the channel never refuses a
/// write while open: when full it drops the oldest packet and returns its buffer.
/// </summary>
internal static class PacketChannelFactory
{
    private const int Capacity = 4096;

    /// <summary>
    /// SingleWriter holds only while the device's receive thread is the one writer. ReturnPacket
    /// runs on every packet that DropOldest evicts, so the evicted buffer goes back to the pool.
    /// </summary>
    public static Channel<ReceivedPacket> Create() =>
        Channel.CreateBounded<ReceivedPacket>(
            new BoundedChannelOptions(Capacity)
            {
                SingleReader = false,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.DropOldest,
            },
            ReturnPacket);

    /// <summary>
    /// Only the holder of the packet calls this. The buffer must not be touched afterwards, since
    /// the pool may rent it out again.
    /// </summary>
    public static void ReturnPacket(ReceivedPacket packet) => ArrayPool<byte>.Shared.Return(packet.Buffer);
}
