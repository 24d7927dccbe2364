using System.Buffers.Binary;

namespace Melmera.Shadowing;

/// <summary>
/// One fragment of a clipboard transfer, ciphertext body of
/// <see cref="ShadowMessageType.ClipS2C"/> / <see cref="ShadowMessageType.ClipC2S"/>.
/// A payload is split by the sender into chunks; the receiver reassembles by
/// <see cref="TransferId"/> before writing the payload to the system clipboard.
/// </summary>
/// <remarks>
/// Layout (little-endian), then XChaCha20-Poly1305:
/// <code>
///   Sequence   : uint32        separate crypto/replay space, never an input to nonce derivation
///   TransferId : uint32
///   ChunkIndex : uint16        0-based
///   ChunkCount : uint16        >= 1
///   Format     : byte          0 = UTF-8 text, 1 = PNG image
///   Reserved   : byte          0
///   PayLen     : uint32
///   Payload    : PayLen bytes
/// </code>
/// Chunk overhead stays at 18 bytes.
/// </remarks>
public readonly record struct ClipboardChunk(
    uint Sequence,
    uint TransferId,
    ushort ChunkIndex,
    ushort ChunkCount,
    byte Format,
    ReadOnlyMemory<byte> Payload)
{
    /// <summary>
    /// 18 = 4 + 4 + 2 + 2 + 1 + 1 + 4. At 65535 chunks of 32 KiB, one transfer tops out at
    /// 2,147,450,880 bytes.
    /// </summary>
    public const int HeaderBytes = 18;

    /// <summary>Raw per-chunk payload ceiling.</summary>
    public const int MaxPayloadBytes = 32 * 1024;

    public byte[] Encode()
    {
        var bytes = new byte[HeaderBytes + Payload.Length];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, Sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], TransferId);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], ChunkIndex);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], ChunkCount);
        span[12] = Format;
        // Reserved is always written as 0. TryDecode reads past it without checking it.
        span[13] = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(span[14..], (uint)Payload.Length);
        Payload.Span.CopyTo(span[HeaderBytes..]);
        return bytes;
    }

    /// <summary>False rejects a truncated, oversized, or internally inconsistent chunk.</summary>
    public static bool TryDecode(ReadOnlyMemory<byte> body, out ClipboardChunk chunk)
    {
        chunk = default;
        var span = body.Span;
        if (span.Length < HeaderBytes)
        {
            return false;
        }
        var payloadLen = BinaryPrimitives.ReadUInt32LittleEndian(span[14..]);
        // The ceiling is tested first, so the sum and the later (int) cast work on at most 32768.
        if (payloadLen > MaxPayloadBytes || span.Length != HeaderBytes + payloadLen)
        {
            return false;
        }
        var chunkIndex = BinaryPrimitives.ReadUInt16LittleEndian(span[8..]);
        var chunkCount = BinaryPrimitives.ReadUInt16LittleEndian(span[10..]);
        // Requiring ChunkIndex < ChunkCount also rules out an empty transfer, since count 0 fails.
        if (chunkCount == 0 || chunkIndex >= chunkCount)
        {
            return false;
        }
        // Payload aliases body without copying, so reassembly must copy it out before the buffer
        // is reused.
        chunk = new ClipboardChunk(
            BinaryPrimitives.ReadUInt32LittleEndian(span),
            BinaryPrimitives.ReadUInt32LittleEndian(span[4..]),
            chunkIndex,
            chunkCount,
            span[12],
            body.Slice(HeaderBytes, (int)payloadLen));
        return true;
    }
}
