/*
 * Checks IPv4 addresses, MTU values and netmasks for TUN setup, and throws argument exceptions on
 * bad input.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Melmera.Device;

/// <summary>Argument checks shared by the platform TUN devices.</summary>
internal static class PacketValidation
{
    public static string RequireIpv4(string value, string paramName)
    {
        if (!IPAddress.TryParse(value, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException($"'{value}' is not an IPv4 address.", paramName);
        }

        return address.ToString();
    }

    public static uint ValidateMtu(int mtu)
    {
        // 576 is the smallest datagram every IPv4 host must accept.
        if (mtu < 576 || mtu > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(mtu), mtu, "MTU must be between 576 and 65535.");
        }

        return (uint)mtu;
    }

    public static int MaskToCidrPrefix(string mask)
    {
        var bytes = IPAddress.Parse(mask).GetAddressBytes();
        var value = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        return System.Numerics.BitOperations.PopCount(value);
    }
}
