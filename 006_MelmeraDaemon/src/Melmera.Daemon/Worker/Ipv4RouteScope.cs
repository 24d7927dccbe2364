/*
 * Turns IPv4 text into a 32-bit number and compares addresses under a subnet mask. Anything that
 * is not IPv4 gives false.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace MelmeraDaemon;

/// <summary>IPv4 helpers of the data plane. An address as a <see cref="uint"/> has its first byte most significant.</summary>
internal static class Ipv4RouteScope
{
    public static bool TryParseIpv4(string? value, out uint address)
    {
        address = 0;
        if (!IPAddress.TryParse(value, out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        address = BinaryPrimitives.ReadUInt32BigEndian(parsed.GetAddressBytes());
        return true;
    }

    public static bool IsSameSubnet(string ip, string mask, IPAddress address)
    {
        if (!TryParseIpv4(ip, out var network) || !TryParseIpv4(mask, out var netmask)
            || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var other = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
        return (network & netmask) == (other & netmask);
    }
}
