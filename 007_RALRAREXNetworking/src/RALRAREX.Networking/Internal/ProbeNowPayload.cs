/*
 * Serializes a transaction ID and a list of IP endpoints into a compact big-endian byte format,
 * and parses it back. Encode writes a version byte, the 64-bit ID and a 16-bit count. It then
 * writes, for each endpoint, a length byte, the raw address bytes and a 16-bit port. TryDecode
 * walks the same layout with a running offset and rejects anything that does not match it exactly,
 * so the two methods must change together.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace RALRAREX.Networking.Internal
{
    internal sealed record ProbeNowPayload(ulong TransactionId, IReadOnlyList<IPEndPoint> Candidates);

    internal static class ProbeNowCodec
    {
        private const byte CurrentVersion = 1;
        /// <summary>
        /// Both sides enforce this cap: Encode throws above it and TryDecode returns false, which
        /// also bounds the list capacity taken from the wire.
        /// </summary>
        private const int MaxCandidates = 64;

        public static byte[] Encode(ProbeNowPayload payload)
        {
            if (payload.Candidates.Count > MaxCandidates)
                throw new InvalidOperationException($"ProbeNow candidate count exceeds {MaxCandidates}.");

            using var stream = new MemoryStream();
            stream.WriteByte(CurrentVersion);

            Span<byte> transactionBytes = stackalloc byte[sizeof(ulong)];
            BinaryPrimitives.WriteUInt64BigEndian(transactionBytes, payload.TransactionId);
            stream.Write(transactionBytes);

            Span<byte> countBytes = stackalloc byte[sizeof(ushort)];
            BinaryPrimitives.WriteUInt16BigEndian(countBytes, (ushort)payload.Candidates.Count);
            stream.Write(countBytes);

            Span<byte> portBytes = stackalloc byte[sizeof(ushort)];
            foreach (var candidate in payload.Candidates)
            {
                var addressBytes = candidate.Address.GetAddressBytes();
                if (addressBytes.Length != 4 && addressBytes.Length != 16)
                {
                    continue;
                }

                stream.WriteByte((byte)addressBytes.Length);
                stream.Write(addressBytes);
                BinaryPrimitives.WriteUInt16BigEndian(portBytes, (ushort)candidate.Port);
                stream.Write(portBytes);
            }

            return stream.ToArray();
        }

        public static bool TryDecode(ReadOnlySpan<byte> payload, out ProbeNowPayload decoded)
        {
            // decoded holds an empty payload with ID zero on every false return.
            decoded = new ProbeNowPayload(0, Array.Empty<IPEndPoint>());

            // The shortest valid input is the 11-byte header (1 version + 8 ID + 2 count) with a
            // count of zero; one IPv4 candidate makes it 18 bytes (11 + 1 + 4 + 2).
            if (payload.Length < 1 + sizeof(ulong) + sizeof(ushort))
                return false;

            int offset = 0;
            if (payload[offset++] != CurrentVersion)
                return false;

            var txnId = BinaryPrimitives.ReadUInt64BigEndian(payload.Slice(offset, sizeof(ulong)));
            offset += sizeof(ulong);

            var count = BinaryPrimitives.ReadUInt16BigEndian(payload.Slice(offset, sizeof(ushort)));
            offset += sizeof(ushort);

            if (count > MaxCandidates)
                return false;

            var candidates = new List<IPEndPoint>(count);
            for (int i = 0; i < count; i++)
            {
                if (offset + 1 > payload.Length)
                    return false;

                var addrLen = payload[offset++];
                if (addrLen != 4 && addrLen != 16)
                    return false;

                // Checks that the address and its port fit before slicing, so a truncated entry
                // returns false instead of throwing.
                if (offset + addrLen + sizeof(ushort) > payload.Length)
                    return false;

                var addrBytes = payload.Slice(offset, addrLen).ToArray();
                offset += addrLen;

                var port = BinaryPrimitives.ReadUInt16BigEndian(payload.Slice(offset, sizeof(ushort)));
                offset += sizeof(ushort);

                try
                {
                    candidates.Add(new IPEndPoint(new IPAddress(addrBytes), port));
                }
                catch
                {
                    return false;
                }
            }

            // Trailing bytes after the last declared candidate make the whole payload invalid.
            if (offset != payload.Length)
                return false;

            decoded = new ProbeNowPayload(txnId, candidates);
            return true;
        }
    }
}
