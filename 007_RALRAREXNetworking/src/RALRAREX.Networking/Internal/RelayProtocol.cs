/*
 * Defines the byte layouts used on the relay path, with helpers that build and parse them. A node
 * message is a one-byte type followed by its body. The relay envelope prefixes a payload with a
 * length-prefixed key, and a stream frame wraps any payload with magic, type and length.
 * ReadFrameAsync pulls frames off a stream, and the Auth, PeerGone and Restarting helpers encode
 * or decode specific frame payloads. The parsers return false or throw rather than read past their
 * input, and envelopes and frames share the same 4 MiB cap.
 */
using RALRAREX.Networking.Internal;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RALRAREX.Networking.Internal
{
    internal readonly record struct RelayFrame(RelayMessageType Type, byte[] Payload);

    internal static class RelayProtocol
    {
        public const uint FrameMagic = 0x4D4A4E31;
        public const uint UdpDatagramMagic = 0x4D4A5531;
        /// <summary>
        /// Defined as FrameMagic itself, so both names always hold the same value.
        /// </summary>
        public const uint UdpDatagramMagicLegacy = FrameMagic;
        public const int MaxRelayEnvelopeBytes = 4 * 1024 * 1024;
        /// <summary>
        /// TryParseRelayEnvelope rejects keys longer than this before copying any key bytes.
        /// </summary>
        private const int MaxRelayEnvelopeKeyBytes = 2 * 1024;

        public static byte[] BuildRelayEnvelope(byte[] peerPublicKey, byte[] payload)
        {
            // The layout is [u32 BE key length][key][u32 BE payload length][payload]; a 32-byte
            // key and a 100-byte payload give 4 + 32 + 4 + 100 = 140 bytes.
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

            // Eight bytes is the smallest envelope: both length fields, with an empty key and an
            // empty payload.
            if (envelope.Length < 8)
                return false;

            var offset = 0;
            var envelopeKeyLength = BinaryPrimitives.ReadUInt32BigEndian(envelope.AsSpan(offset, 4));
            offset += 4;

            if (envelopeKeyLength > MaxRelayEnvelopeKeyBytes)
                return false;

            // Compares against the bytes left after the key-length field, so the slice below
            // cannot run off the end.
            if (envelopeKeyLength > (uint)(envelope.Length - offset))
                return false;

            peerPublicKey = envelope.AsSpan(offset, checked((int)envelopeKeyLength)).ToArray();
            offset += checked((int)envelopeKeyLength);

            if (offset + 4 > envelope.Length)
                return false;

            var messageLength = BinaryPrimitives.ReadUInt32BigEndian(envelope.AsSpan(offset, 4));
            offset += 4;

            // The payload length must cover exactly the remaining bytes, so both short envelopes
            // and envelopes with extra bytes are rejected.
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
            // The array overload copies the body out, while the span overload returns a slice that
            // still points into the caller's buffer.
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
            // Accepts any byte from NoiseHandshakeInit through PingResponse inclusive, so the
            // check relies on the enum numbering between those two members; a type numbered
            // outside that range is rejected until the bounds change.
            if (rawType < (byte)NodeMessageType.NoiseHandshakeInit || rawType > (byte)NodeMessageType.PingResponse)
                return false;

            type = (NodeMessageType)rawType;
            body = payload.Slice(1);
            return true;
        }

        // Relay stream framing, shared by the relay client and the relay server:
        //   frame      = [u32 BE FrameMagic][u8 RelayMessageType][u32 BE payload length][payload]
        //   Hello      = (empty)                                   client -> relay
        //   HelloAck   = [32-byte nonce]                           relay -> client
        //   Auth       = [u16 BE pem length][public key SPKI PEM][signature of the nonce (KeyUtils.SignRelayNonce)]
        //   AuthAck    = (empty); Error = UTF-8 text; Quit = (empty)
        //   Relay, RelayFast = relay envelope (destination public key, node message)  client -> relay
        //   RelayFrom  = relay envelope (32-byte sender key hash, node message)       relay -> client
        //   PeerGone   = [32-byte key hash][u8 RelayPeerGoneReason]
        //   Restarting = [u32 BE reconnect after ms][u32 BE try for ms]
        //   Ping, Pong = opaque payload, echoed by Pong
        public const int FrameHeaderBytes = 9;
        public const int AuthNonceBytes = 32;
        public const int KeyHashBytes = 32;

        public static byte[] BuildFrame(RelayMessageType type, ReadOnlySpan<byte> payload)
        {
            // Uses the same 4 MiB cap that ReadFrameAsync checks, so the reader's size check
            // accepts any frame built here.
            if (payload.Length > MaxRelayEnvelopeBytes)
                throw new InvalidOperationException($"Relay frame exceeds maximum size ({payload.Length} > {MaxRelayEnvelopeBytes}).");
            var frame = new byte[FrameHeaderBytes + payload.Length];
            // Header offsets: magic at bytes 0-3, message type at 4, payload length at 5-8,
            // payload from 9.
            BinaryPrimitives.WriteUInt32BigEndian(frame, FrameMagic);
            frame[4] = (byte)type;
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(5), (uint)payload.Length);
            payload.CopyTo(frame.AsSpan(FrameHeaderBytes));
            return frame;
        }

        /// <summary>Reads one frame; null at a clean end of stream. A bad header throws <see cref="InvalidDataException"/>.</summary>
        public static async Task<RelayFrame?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
        {
            var header = new byte[FrameHeaderBytes];
            // With throwOnEndOfStream false, the read returns a short count instead of throwing.
            // Zero means the stream ended between frames; 1 to 8 bytes means it ended inside a
            // header.
            var read = await stream.ReadAtLeastAsync(header, FrameHeaderBytes, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
            if (read == 0)
                return null;
            if (read < FrameHeaderBytes || BinaryPrimitives.ReadUInt32BigEndian(header) != FrameMagic)
                throw new InvalidDataException("Bad relay frame header.");
            var length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(5));
            // Checked before allocating, so a corrupt length cannot make the reader allocate more
            // than 4 MiB.
            if (length > MaxRelayEnvelopeBytes)
                throw new InvalidDataException($"Relay frame too large ({length} bytes).");
            var payload = new byte[length];
            // ReadExactlyAsync throws EndOfStreamException if the stream ends before the declared
            // payload length arrives.
            await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
            // The type byte is cast as-is, so the frame may carry a value that is not a named
            // RelayMessageType.
            return new RelayFrame((RelayMessageType)header[4], payload);
        }

        public static byte[] BuildAuth(byte[] publicKeyPem, byte[] signature)
        {
            var payload = new byte[2 + publicKeyPem.Length + signature.Length];
            // The checked cast throws OverflowException for a PEM longer than 65535 bytes, which
            // the 16-bit length field cannot express.
            BinaryPrimitives.WriteUInt16BigEndian(payload, checked((ushort)publicKeyPem.Length));
            publicKeyPem.CopyTo(payload, 2);
            signature.CopyTo(payload, 2 + publicKeyPem.Length);
            return payload;
        }

        public static bool TryParseAuth(byte[] payload, out byte[] publicKeyPem, out byte[] signature)
        {
            publicKeyPem = signature = Array.Empty<byte>();
            if (payload.Length < 2)
                return false;
            var keyLength = BinaryPrimitives.ReadUInt16BigEndian(payload);
            // Requires a non-empty key and at least one signature byte. With a 450-byte PEM the
            // payload must be at least 453 bytes, and everything from byte 452 on is the
            // signature.
            if (keyLength == 0 || 2 + keyLength >= payload.Length)
                return false;
            publicKeyPem = payload.AsSpan(2, keyLength).ToArray();
            signature = payload.AsSpan(2 + keyLength).ToArray();
            return true;
        }

        public static byte[] BuildPeerGone(byte[] keyHash, RelayPeerGoneReason reason)
        {
            var payload = new byte[KeyHashBytes + 1];
            // Takes the first 32 bytes of keyHash; a shorter array throws
            // ArgumentOutOfRangeException, and any extra bytes are dropped.
            keyHash.AsSpan(0, KeyHashBytes).CopyTo(payload);
            payload[KeyHashBytes] = (byte)reason;
            return payload;
        }

        public static bool TryParsePeerGone(byte[] payload, out byte[] keyHash, out RelayPeerGoneReason reason)
        {
            keyHash = Array.Empty<byte>();
            reason = default;
            // Requires exactly 33 bytes: the 32-byte hash plus one reason byte, which is cast
            // without checking it against the enum.
            if (payload.Length != KeyHashBytes + 1)
                return false;
            keyHash = payload.AsSpan(0, KeyHashBytes).ToArray();
            reason = (RelayPeerGoneReason)payload[KeyHashBytes];
            return true;
        }

        public static bool TryParseRestarting(byte[] payload, out uint reconnectAfterMs, out uint tryForMs)
        {
            reconnectAfterMs = tryForMs = 0;
            // Requires exactly 8 bytes: the reconnect delay in bytes 0-3 and the try duration in
            // bytes 4-7, both big-endian milliseconds.
            if (payload.Length != 8)
                return false;
            reconnectAfterMs = BinaryPrimitives.ReadUInt32BigEndian(payload);
            tryForMs = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(4));
            return true;
        }
    }
}
