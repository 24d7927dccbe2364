using System.Buffers.Binary;

namespace Melmera.Shadowing;

/// <summary>
/// One fragment of a file transfer, ciphertext body of <see cref="ShadowMessageType.FileChunk"/>.
/// The file is split into chunks the sender emits as it reads them. The receiver writes
/// each chunk at ChunkIndex*MaxPayloadBytes, so out-of-order arrival costs nothing extra.
/// </summary>
/// <remarks>
/// Layout (little-endian), then XChaCha20-Poly1305:
/// <code>
///   Sequence   : uint32        separate crypto/replay space, never an input to nonce derivation
///   TransferId : uint32
///   ChunkIndex : uint32        0-based
///   ChunkCount : uint32        >= 1
///   PayLen     : uint32
///   Payload    : PayLen bytes  at offset ChunkIndex*MaxPayloadBytes
///   [Digest    : 32 bytes      digest of the whole file, only on the final chunk]
/// </code>
/// The integrity digest rides the final chunk rather than every chunk, so chunk overhead
/// stays at 20 bytes and a damaged transfer fails once, at the end, instead of per chunk.
/// </remarks>
public readonly record struct FileChunk(
    uint Sequence,
    uint TransferId,
    uint ChunkIndex,
    uint ChunkCount,
    ReadOnlyMemory<byte> Payload,
    ReadOnlyMemory<byte> Digest)
{
    /// <summary>
    /// 20 = five uint32 fields; Payload starts at offset 20.
    /// </summary>
    public const int HeaderBytes = 20;
    public const int DigestBytes = 32;

    /// <summary>
    /// Raw per-chunk payload ceiling. The final chunk carries a 32-byte digest on top.
    /// </summary>
    public const int MaxPayloadBytes = 32 * 1024;

    /// <summary>
    /// TryDecode never yields ChunkCount 0, so on decoded chunks this subtraction cannot wrap.
    /// </summary>
    public bool IsLast => ChunkIndex == ChunkCount - 1;

    public byte[] Encode()
    {
        var isLast = IsLast;
        // On a chunk that is not the last, Digest is ignored and never written.
        if (isLast && Digest.Length != DigestBytes)
        {
            throw new ArgumentException("the last chunk must carry a 32-byte digest");
        }
        // A 100-byte final chunk encodes to 20 + 100 + 32 = 152 bytes; a non-final one to 120.
        var bytes = new byte[HeaderBytes + Payload.Length + (isLast ? DigestBytes : 0)];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, Sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], TransferId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], ChunkIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], ChunkCount);
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], (uint)Payload.Length);
        // The layout places the receiver's write at ChunkIndex * 32768; chunk 3 lands at 98304.
        Payload.Span.CopyTo(span[HeaderBytes..]);
        if (isLast)
        {
            Digest.Span.CopyTo(span[(HeaderBytes + Payload.Length)..]);
        }
        return bytes;
    }

    /// <summary>False rejects a truncated, oversized, or internally inconsistent chunk.</summary>
    public static bool TryDecode(ReadOnlyMemory<byte> body, out FileChunk chunk)
    {
        chunk = default;
        var span = body.Span;
        if (span.Length < HeaderBytes)
        {
            return false;
        }
        var chunkIndex = BinaryPrimitives.ReadUInt32LittleEndian(span[8..]);
        var chunkCount = BinaryPrimitives.ReadUInt32LittleEndian(span[12..]);
        var payloadLen = BinaryPrimitives.ReadUInt32LittleEndian(span[16..]);
        // The zero-count test has to run before isLast is computed, or chunkCount - 1 would wrap
        // to uint.MaxValue.
        if (chunkCount == 0 || chunkIndex >= chunkCount || payloadLen > MaxPayloadBytes)
        {
            return false;
        }
        var isLast = chunkIndex == chunkCount - 1;
        // Whether 32 digest bytes are expected depends on isLast, so the exact length check must
        // come after it.
        var expected = HeaderBytes + payloadLen + (isLast ? DigestBytes : 0);
        if (span.Length != expected)
        {
            return false;
        }
        chunk = new FileChunk(
            BinaryPrimitives.ReadUInt32LittleEndian(span),
            BinaryPrimitives.ReadUInt32LittleEndian(span[4..]),
            chunkIndex,
            chunkCount,
            body.Slice(HeaderBytes, (int)payloadLen),
            isLast ? body.Slice(HeaderBytes + (int)payloadLen, DigestBytes) : ReadOnlyMemory<byte>.Empty);
        return true;
    }
}
