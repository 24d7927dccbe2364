/*
 * Classifies UDP endpoints into candidate types and gives each type a fixed score.
 * InferCandidateType first splits IPv6 from IPv4. It reports private or unique-local addresses as
 * LAN. Otherwise the operatorProvided flag chooses between the operator and plain IPv6 or
 * server-reflexive types. GetCandidatePriority then maps each type to its score.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using Google.Protobuf;

namespace RALRAREX.Networking.Internal;

internal enum NatMappingBehavior : byte
{
    Unknown = 0,
    EndpointIndependent = 1,
    EndpointDependent = 2
}

internal enum UdpCandidateType : byte
{
    Unknown = 0,
    IPv6 = 1,
    LanV4 = 2,
    ServerReflexiveV4 = 3,
    PortMappedV4 = 4,
    Nat64ReflexiveV4 = 5,
    OperatorV4 = 6,
    OperatorV6 = 7
}

internal static class TraversalModelHelpers
{
    public static UdpCandidateType InferCandidateType(IPEndPoint endpoint, bool operatorProvided = false)
    {
        if (endpoint.Address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Unique-local IPv6 is reported as LanV4 rather than IPv6, so it gets the LAN score of
            // 600 instead of 700.
            if (IsUlaIPv6(endpoint.Address))
                return UdpCandidateType.LanV4;
            return operatorProvided ? UdpCandidateType.OperatorV6 : UdpCandidateType.IPv6;
        }

        if (IsPrivateIpv4(endpoint.Address))
            return UdpCandidateType.LanV4;

        return operatorProvided ? UdpCandidateType.OperatorV4 : UdpCandidateType.ServerReflexiveV4;
    }

    public static bool IsUlaIPv6(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetworkV6)
            return false;

        var bytes = address.GetAddressBytes();
        // Clearing the low bit of the first byte matches both 0xFC and 0xFD, which covers the
        // whole fc00::/7 range.
        return (bytes[0] & 0xFE) == 0xFC;
    }

    public static bool IsPrivateIpv4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return false;

        var bytes = address.GetAddressBytes();
        return bytes[0] switch
        {
            10 => true,
            172 when bytes[1] is >= 16 and <= 31 => true,
            192 when bytes[1] == 168 => true,
            169 when bytes[1] == 254 => true,
            127 => true,
            _ => false
        };
    }

    /// <summary>
    /// An endpoint with port 0 never counts as public, even on a public address.
    /// </summary>
    public static bool IsPublicIpv4(IPEndPoint endpoint)
        => endpoint.Address.AddressFamily == AddressFamily.InterNetwork &&
            !IPAddress.IsLoopback(endpoint.Address) &&
            !IsPrivateIpv4(endpoint.Address) &&
            endpoint.Port > 0;

    /// <summary>
    /// Unknown and any unlisted type fall through to 400.
    /// </summary>
    public static int GetCandidatePriority(UdpCandidateType type)
        => type switch
        {
            UdpCandidateType.IPv6 => 700,
            UdpCandidateType.OperatorV6 => 680,
            UdpCandidateType.LanV4 => 600,
            UdpCandidateType.OperatorV4 => 560,
            UdpCandidateType.PortMappedV4 => 540,
            UdpCandidateType.ServerReflexiveV4 => 520,
            UdpCandidateType.Nat64ReflexiveV4 => 500,
            _ => 400
        };
}
