using System.Buffers.Binary;
using RALRAREX.Networking.Internal;

namespace RALRAREX.Networking;

/// <summary>
/// Direct-path datagrams (<see cref="UdpDatagramType"/>), told apart from STUN on the shared socket by the magic:
///   header       = [u32 BE RelayProtocol.UdpDatagramMagic (legacy: FrameMagic)][u8 UdpDatagramType]
///   Probe, ProbeAck, KeepAlive, KeepAliveAck = header [u64 BE transaction id][32-byte sender key hash]
///   NodePayload  = header [32-byte sender key hash][node message, as on the relay path]
/// </summary>
internal static class UdpDatagramCodec
{
    /// <summary>
    /// Four-byte magic followed by the one-byte type.
    /// </summary>
    private const int HeaderBytes = 5;

    public static byte[] BuildControl(UdpDatagramType type, ulong transactionId, byte[] senderKeyHash)
    {
        // The size is fixed: 5 + 8 + 32 = 45 bytes with a 32-byte key hash. TryParse requires
        // exactly this length.
        var datagram = new byte[HeaderBytes + 8 + RelayProtocol.KeyHashBytes];
        WriteHeader(datagram, type);
        BinaryPrimitives.WriteUInt64BigEndian(datagram.AsSpan(HeaderBytes), transactionId);
        // The hash must hold at least KeyHashBytes bytes, or AsSpan throws. Any extra bytes are
        // dropped.
        senderKeyHash.AsSpan(0, RelayProtocol.KeyHashBytes).CopyTo(datagram.AsSpan(HeaderBytes + 8));
        return datagram;
    }

    public static byte[] BuildNodePayload(byte[] senderKeyHash, byte[] nodeMessage)
    {
        var datagram = new byte[HeaderBytes + RelayProtocol.KeyHashBytes + nodeMessage.Length];
        WriteHeader(datagram, UdpDatagramType.NodePayload);
        senderKeyHash.AsSpan(0, RelayProtocol.KeyHashBytes).CopyTo(datagram.AsSpan(HeaderBytes));
        nodeMessage.CopyTo(datagram, HeaderBytes + RelayProtocol.KeyHashBytes);
        return datagram;
    }

    /// <summary>Parses the header; <paramref name="transactionId"/> is 0 and <paramref name="body"/> the node message for NodePayload.</summary>
    public static bool TryParse(ReadOnlySpan<byte> datagram, out UdpDatagramType type, out ulong transactionId, out byte[] senderKeyHash, out byte[] body)
    {
        type = default;
        transactionId = 0;
        senderKeyHash = body = Array.Empty<byte>();
        if (datagram.Length < HeaderBytes + RelayProtocol.KeyHashBytes)
            return false;
        var magic = BinaryPrimitives.ReadUInt32BigEndian(datagram);
        // Both magics are accepted here, but WriteHeader always writes the current one.
        if (magic != RelayProtocol.UdpDatagramMagic && magic != RelayProtocol.UdpDatagramMagicLegacy)
            return false;
        type = (UdpDatagramType)datagram[4];
        if (type == UdpDatagramType.NodePayload)
        {
            senderKeyHash = datagram.Slice(HeaderBytes, RelayProtocol.KeyHashBytes).ToArray();
            body = datagram[(HeaderBytes + RelayProtocol.KeyHashBytes)..].ToArray();
            // A payload with no node message is rejected, though BuildNodePayload does not stop
            // one being built.
            return body.Length > 0;
        }

        // This relies on Probe through KeepAliveAck being contiguous enum values. Any other type
        // byte fails.
        if (type is < UdpDatagramType.Probe or > UdpDatagramType.KeepAliveAck || datagram.Length != HeaderBytes + 8 + RelayProtocol.KeyHashBytes)
            return false;
        transactionId = BinaryPrimitives.ReadUInt64BigEndian(datagram[HeaderBytes..]);
        senderKeyHash = datagram[(HeaderBytes + 8)..].ToArray();
        return true;
    }

    private static void WriteHeader(byte[] datagram, UdpDatagramType type)
    {
        BinaryPrimitives.WriteUInt32BigEndian(datagram, RelayProtocol.UdpDatagramMagic);
        datagram[4] = (byte)type;
    }
}
