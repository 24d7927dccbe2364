/*
 * Builds STUN Binding requests and reads the mapped public address from Binding success responses.
 * BuildBindingRequest makes a 20-byte header with a random transaction ID, and
 * TryReadTransactionId lets a caller match an incoming packet to its request.
 * TryParseBindingResponse validates the header, scans the attributes and hands each address
 * attribute to TryParseMappedAddress, which undoes the XOR encoding when asked.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RALRAREX.Networking.Internal
{
    internal sealed record StunBindingResponse(
        byte[] TransactionId,
        IPEndPoint MappedEndpoint,
        IPEndPoint ResponseSource);

    internal static class StunProtocol
    {
        private const ushort BindingRequestType = 0x0001;
        private const ushort BindingSuccessResponseType = 0x0101;
        private const uint MagicCookie = 0x2112_A442;
        private const ushort XorMappedAddressAttributeType = 0x0020;
        private const ushort MappedAddressAttributeType = 0x0001;
        private const int HeaderLength = 20;
        private const int TransactionIdLength = 12;

        public static byte[] BuildBindingRequest()
        {
            var packet = new byte[HeaderLength];
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(0, 2), BindingRequestType);
            // The message length is zero because the request carries no attributes.
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2, 2), 0);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4, 4), MagicCookie);
            // These 12 random bytes are the transaction ID that a response echoes; drawing them
            // from the cryptographic RNG makes them hard to predict.
            RandomNumberGenerator.Fill(packet.AsSpan(8, TransactionIdLength));
            return packet;
        }

        public static bool TryReadTransactionId(ReadOnlySpan<byte> packet, out byte[] transactionId)
        {
            transactionId = Array.Empty<byte>();
            // Only the length and the magic cookie are checked here, not the message type, so any
            // packet with a STUN-shaped header yields an ID.
            if (packet.Length < HeaderLength)
                return false;
            if (BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(4, 4)) != MagicCookie)
                return false;

            transactionId = packet.Slice(8, TransactionIdLength).ToArray();
            return true;
        }

        public static bool TryParseBindingResponse(
            ReadOnlySpan<byte> packet,
            IPEndPoint remoteEndpoint,
            out StunBindingResponse? response)
        {
            response = null;
            if (packet.Length < HeaderLength)
                return false;

            var messageType = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(0, 2));
            var messageLength = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(2, 2));
            var magicCookie = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(4, 4));
            if (messageType != BindingSuccessResponseType
                || magicCookie != MagicCookie
                || packet.Length != HeaderLength + messageLength)
            {
                return false;
            }

            var transactionId = packet.Slice(8, TransactionIdLength).ToArray();
            StunBindingResponse? xorMappedResponse = null;
            StunBindingResponse? mappedResponse = null;

            var offset = HeaderLength;
            while (offset + 4 <= packet.Length)
            {
                var attributeType = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset, 2));
                var attributeLength = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 2, 2));
                offset += 4;

                // A truncated attribute ends the scan, but addresses already parsed from earlier
                // attributes are still returned.
                if (offset + attributeLength > packet.Length)
                    break;

                var value = packet.Slice(offset, attributeLength);
                // Keeps the first valid XOR-MAPPED-ADDRESS and the first valid MAPPED-ADDRESS
                // separately, then prefers the XOR one at the end whatever their order in the
                // packet.
                if (xorMappedResponse is null
                    && attributeType == XorMappedAddressAttributeType
                    && TryParseMappedAddress(value, transactionId, true, out var xorEndpoint))
                {
                    xorMappedResponse = new StunBindingResponse(transactionId, xorEndpoint, remoteEndpoint);
                }
                else if (mappedResponse is null
                    && attributeType == MappedAddressAttributeType
                    && TryParseMappedAddress(value, transactionId, false, out var mapped))
                {
                    mappedResponse = new StunBindingResponse(transactionId, mapped, remoteEndpoint);
                }

                offset += attributeLength;
                // Attribute values are padded to a 4-byte boundary: a 5-byte value is followed by
                // 3 padding bytes, so offset advances 4 + 5 + 3 = 12 for that attribute.
                if ((attributeLength & 0x03) != 0)
                    offset += 4 - (attributeLength & 0x03);
            }

            response = xorMappedResponse ?? mappedResponse;
            return response is not null;
        }

        private static bool TryParseMappedAddress(
            ReadOnlySpan<byte> value,
            ReadOnlySpan<byte> transactionId,
            bool xorAddress,
            out IPEndPoint endpoint)
        {
            endpoint = new IPEndPoint(IPAddress.Any, 0);
            // Byte 0 is reserved and must be zero, and byte 1 is the family: 0x01 for IPv4 and
            // 0x02 for IPv6; any other family returns false.
            if (value.Length < 4 || value[0] != 0)
                return false;

            var family = value[1] switch
            {
                0x01 => AddressFamily.InterNetwork,
                0x02 => AddressFamily.InterNetworkV6,
                _ => AddressFamily.Unknown,
            };

            if (family == AddressFamily.InterNetwork)
            {
                if (value.Length != 8)
                    return false;

                var port = BinaryPrimitives.ReadUInt16BigEndian(value.Slice(2, 2));
                var address = BinaryPrimitives.ReadUInt32BigEndian(value.Slice(4, 4));
                if (xorAddress)
                {
                    // The port is XORed with the cookie's top 16 bits, 0x2112, so a wire port of
                    // 0x2C84 gives 0x0D96, which is 3478. The IPv4 address is XORed with the whole
                    // cookie, so wire bytes E1 12 A6 43 give 192.0.2.1.
                    port ^= (ushort)(MagicCookie >> 16);
                    address ^= MagicCookie;
                }

                Span<byte> bytes = stackalloc byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(bytes, address);
                endpoint = new IPEndPoint(new IPAddress(bytes), port);
                return true;
            }

            if (family == AddressFamily.InterNetworkV6)
            {
                if (value.Length != 20)
                    return false;

                var port = BinaryPrimitives.ReadUInt16BigEndian(value.Slice(2, 2));
                Span<byte> addressBytes = stackalloc byte[16];
                value.Slice(4, 16).CopyTo(addressBytes);
                if (xorAddress)
                {
                    port ^= (ushort)(MagicCookie >> 16);
                    Span<byte> mask = stackalloc byte[16];
                    BinaryPrimitives.WriteUInt32BigEndian(mask.Slice(0, 4), MagicCookie);
                    // For IPv6 the 16-byte mask is the 4-byte cookie followed by the 12-byte
                    // transaction ID, which is why the ID is passed in.
                    transactionId.CopyTo(mask.Slice(4, TransactionIdLength));
                    for (var i = 0; i < addressBytes.Length; i++)
                        addressBytes[i] ^= mask[i];
                }

                endpoint = new IPEndPoint(new IPAddress(addressBytes), port);
                return true;
            }

            return false;
        }
    }
}
