/*
 * Prefixes a payload with a one-byte SecureNodePayloadType and strips it again, the same
 * tag-plus-body layout RelayProtocol uses for node messages.
 */
using System;

namespace RALRAREX.Networking.Internal
{
    internal static class SecureNodePayloadCodec
    {
        public static byte[] Encode(SecureNodePayloadType type, ReadOnlySpan<byte> payload)
        {
            var wire = new byte[1 + payload.Length];
            wire[0] = (byte)type;
            payload.CopyTo(wire.AsSpan(1));
            return wire;
        }

        public static bool TryDecode(ReadOnlySpan<byte> payload, out SecureNodePayloadType type, out ReadOnlySpan<byte> body)
        {
            type = default;
            body = default;
            if (payload.Length < 1)
                return false;

            var rawType = payload[0];
            // Any byte from Data through AppChannel inclusive is accepted; the body is a slice of
            // the input, not a copy.
            if (rawType < (byte)SecureNodePayloadType.Data
                || rawType > (byte)SecureNodePayloadType.AppChannel)
                return false;

            type = (SecureNodePayloadType)rawType;
            body = payload.Slice(1);
            return true;
        }
    }
}
