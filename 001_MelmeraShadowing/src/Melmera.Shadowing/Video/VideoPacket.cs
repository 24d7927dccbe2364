using System.Buffers.Binary;

namespace Melmera.Shadowing;

/// <summary>One self-contained, publicly decodable video packet.</summary>
/// <remarks>
/// TCP is a byte stream and QUIC datagrams are unreliable and boundary-dropping, so a video access
/// unit is split into fixed shards small enough to ride inside a single datagram, each carrying a
/// header sufficient to reassemble and FEC-recover it while decoding nothing but its own bytes.
/// Payload is trimmed to the real shard length; Parity carries the XOR of a block of data shards.
/// </remarks>
public readonly record struct VideoPacket(
    uint FrameId,
    ulong TimestampUs,
    bool IsKeyframe,
    bool IsParity,
    ShadowVideoCodec Codec,
    ushort FragmentIndex,
    ushort DataFragmentCount,
    ushort FecBlockData,
    uint ShardLen,
    uint FrameLen,
    ReadOnlyMemory<byte> Payload)
{
    /// <summary>
    /// Encode and TryDecode must use the same offsets: 0 frame id, 4 timestamp, 12 flags, 13 codec,
    /// 14/16/18 fragment index, count and FEC block size, 20 shard length, 24 frame length, 28
    /// payload length. All fields are little-endian.
    /// </summary>
    public const int HeaderBytes = 32;   // frame(4) + ts(8) + flags(1) + codec(1) + frag/n/blk(6) + shard(4) + frame(4) + payLen(4)
    private const byte FlagKeyframe = 0x01;
    private const byte FlagParity = 0x02;

    public byte[] Encode()
    {
        var buf = new byte[HeaderBytes + Payload.Length];
        var span = buf.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, FrameId);
        BinaryPrimitives.WriteUInt64LittleEndian(span[4..], TimestampUs);
        // Bit 0 marks a keyframe and bit 1 a parity shard. Decode tests only these two bits.
        span[12] = (byte)((IsKeyframe ? FlagKeyframe : (byte)0) | (IsParity ? FlagParity : (byte)0));
        span[13] = (byte)Codec;
        BinaryPrimitives.WriteUInt16LittleEndian(span[14..], FragmentIndex);
        BinaryPrimitives.WriteUInt16LittleEndian(span[16..], DataFragmentCount);
        BinaryPrimitives.WriteUInt16LittleEndian(span[18..], FecBlockData);
        BinaryPrimitives.WriteUInt32LittleEndian(span[20..], ShardLen);
        BinaryPrimitives.WriteUInt32LittleEndian(span[24..], FrameLen);
        // The explicit payload length lets the decoder reject a truncated or padded body instead
        // of guessing where the shard ends.
        BinaryPrimitives.WriteUInt32LittleEndian(span[28..], (uint)Payload.Length);
        Payload.Span.CopyTo(span[HeaderBytes..]);
        return buf;
    }

    /// <summary>Parse a datagram body. The payload reference aliases the caller's buffer.</summary>
    public static bool TryDecode(ReadOnlyMemory<byte> body, out VideoPacket packet)
    {
        packet = default;
        var s = body.Span;
        if (s.Length < HeaderBytes) return false;
        var payLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(s[28..]);
        // The body length must match exactly. A body with extra trailing bytes or too few bytes is
        // rejected, never trimmed.
        if (s.Length != HeaderBytes + payLen) return false;
        var flags = s[12];
        // Payload is a slice of body, not a copy. The assembler copies it in StoreShard, so the
        // receive buffer can be reused afterwards.
        packet = new VideoPacket(
            FrameId: BinaryPrimitives.ReadUInt32LittleEndian(s),
            TimestampUs: BinaryPrimitives.ReadUInt64LittleEndian(s[4..]),
            IsKeyframe: (flags & FlagKeyframe) != 0,
            IsParity: (flags & FlagParity) != 0,
            Codec: (ShadowVideoCodec)s[13],
            FragmentIndex: BinaryPrimitives.ReadUInt16LittleEndian(s[14..]),
            DataFragmentCount: BinaryPrimitives.ReadUInt16LittleEndian(s[16..]),
            FecBlockData: BinaryPrimitives.ReadUInt16LittleEndian(s[18..]),
            ShardLen: BinaryPrimitives.ReadUInt32LittleEndian(s[20..]),
            FrameLen: BinaryPrimitives.ReadUInt32LittleEndian(s[24..]),
            Payload: body.Slice(HeaderBytes, payLen));
        return true;
    }
}
