using RALRAREX.Networking.Internal;
using System;
using System.Buffers.Binary;

namespace RALRAREX.Networking.Internal
{
    internal readonly record struct RelayFrame(RelayMessageType Type, byte[] Payload);

    internal static class RelayProtocol
    {
        public const uint FrameMagic = 0x4D4A4E31;
        public const uint UdpDatagramMagic = 0x4D4A5531;
        public const uint UdpDatagramMagicLegacy = FrameMagic;
        public const int MaxRelayEnvelopeBytes = 4 * 1024 * 1024;
        private const int MaxRelayEnvelopeKeyBytes = 2 * 1024;

        public static byte[] BuildRelayEnvelope(byte[] peerPublicKey, byte[] payload)
        {
            var total = 4 + peerPublicKey.Length + 4 + payload.Length;
            if (total > MaxRelayEnvelopeBytes)
             throw new InvalidOperationException($"Relay envelope exceeds maximum size ({total} > {MaxRelayEnvelopeBytes}).");
            var buffer = new byte[total];
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(0, 4), (uint)peerPublicKey.Length);
            Buffer.BlockCopy(peerPublicKey, 0, buffer, 4, peerPublicKey.Length);

            var messageLengthOffset = 4 + peerPublicKey.Length;
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(messageLengthOffset, 4), (uint)payload.Length);
            Buffer.BlockCopy(payload, 0, buffer, messageLengthOffset + 4, payload.Length);
            return buffer;
        }

        public static bool TryParseRelayEnvelope(byte[] envelope, out byte[] peerPublicKey, out byte[] payload)
        {
            peerPublicKey = Array.Empty<byte>();
            payload = Array.Empty<byte>();

            if (envelope.Length < 8)
                return false;

            var offset = 0;
            var envelopeKeyLength = BinaryPrimitives.ReadUInt32BigEndian(envelope.AsSpan(offset, 4));
            offset += 4;

            if (envelopeKeyLength > MaxRelayEnvelopeKeyBytes)
                return false;

            if (envelopeKeyLength > (uint)(envelope.Length - offset))
                return false;

            peerPublicKey = envelope.AsSpan(offset, checked((int)envelopeKeyLength)).ToArray();
            offset += checked((int)envelopeKeyLength);

            if (offset + 4 > envelope.Length)
                return false;

            var messageLength = BinaryPrimitives.ReadUInt32BigEndian(envelope.AsSpan(offset, 4));
            offset += 4;

            if (messageLength != (uint)(envelope.Length - offset))
                return false;

            payload = envelope.AsSpan(offset, checked((int)messageLength)).ToArray();
            return true;
        }

        public static byte[] BuildNodeMessage(NodeMessageType type, byte[] payload)
            => BuildNodeMessage(type, payload.AsSpan());

        public static byte[] BuildNodeMessage(NodeMessageType type, ReadOnlySpan<byte> payload)
        {
            var wire = new byte[1 + payload.Length];
            wire[0] = (byte)type;
            payload.CopyTo(wire.AsSpan(1));
            return wire;
        }

        public static bool TryParseNodeMessage(byte[] payload, out NodeMessageType type, out byte[] body)
        {
            if (TryParseNodeMessage(payload.AsSpan(), out type, out var bodySpan))
            {
                body = bodySpan.ToArray();
                return true;
            }

            body = Array.Empty<byte>();
            return false;
        }

        public static bool TryParseNodeMessage(ReadOnlySpan<byte> payload, out NodeMessageType type, out ReadOnlySpan<byte> body)
        {
            type = default;
            body = default;
            if (payload.Length < 1)
                return false;

            var rawType = payload[0];
            if (rawType < (byte)NodeMessageType.NoiseHandshakeInit || rawType > (byte)NodeMessageType.PingResponse)
                return false;

            type = (NodeMessageType)rawType;
            body = payload.Slice(1);
            return true;
        }
    }
}
