using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melmera.Device;

/// <summary>
/// Minimal TUN-friendly surface the mesh daemon consumes: the adapter
/// <see cref="Name"/>, and the IP <see cref="ReadPacketAsync"/> /
/// <see cref="WritePacketAsync"/> pair.
///
/// <para>
/// IP configuration is supplied once at creation time via
/// <see cref="TunDeviceOptions.IpAddress"/> / <see cref="TunDeviceOptions.SubnetMask"/>.
/// <see cref="DeleteAdapterAsync"/> is an explicit lifecycle step, and
/// <see cref="System.IAsyncDisposable.DisposeAsync"/> tears down the device
/// (closing it and freeing resources).
/// </para>
/// </summary>
public interface ITunDevice : IAsyncDisposable
{
    /// <summary>Kernel-assigned adapter name.</summary>
    string Name { get; }

    /// <summary>
    /// Reads a single IP packet from the TUN device into <paramref name="buffer"/>. Returns the
    /// number of bytes written into the buffer. The buffer must be large enough to hold the
    /// packet. Honours <see cref="CancellationToken"/> cancellation so the daemon can shut the
    /// TUN device down cleanly.
    /// </summary>
    ValueTask<int> ReadPacketAsync(Memory<byte> buffer, CancellationToken cancellationToken);

    /// <summary>
    /// Writes a single IP packet into the TUN device. The caller must ensure the packet is a
    /// syntactically valid IPv4 packet - the implementation writes it verbatim without any
    /// additional framing.
    /// </summary>
    ValueTask WritePacketAsync(ReadOnlyMemory<byte> packet, CancellationToken cancellationToken);

    /// <summary>Removes the TUN adapter (kernel interface, etc.) after closing it. On Linux
    /// this runs <c>ip link delete &lt;name&gt;</c>.</summary>
    ValueTask DeleteAdapterAsync(CancellationToken cancellationToken);
}
