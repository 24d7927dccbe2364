/*
 * Serializes one video frame as an 18-byte little-endian header followed by the raw payload, and
 * parses it back. The header holds the codec, keyframe flag, rectangle, sequence and payload
 * length. TryDecode accepts a body only when its total size equals the header plus the length
 * field.
 */
namespace Melmera.Shadowing;

using System.Buffers.Binary;

//  A codec byte, a single absolute rectangle, a host sequence, and the raw
//  codec payload prefixed by its length.
public readonly record struct VideoFrame(
    ShadowVideoCodec Codec,
    bool IsKeyframe,
    ushort X,
    ushort Y,
    ushort Width,
    ushort Height,
    uint Sequence,
    ReadOnlyMemory<byte> Payload)
{
    /// <summary>
    /// Header offsets: codec 0, keyframe 1, x 2, y 4, width 6, height 8, sequence 10, payload
    /// length 14.
    /// </summary>
    private const int HeaderBytes = 1 + 1 + 2 + 2 + 2 + 2 + 4 + 4;

    public byte[] Encode()
    {
        var body = new byte[HeaderBytes + Payload.Length];
        var span = body.AsSpan();
        span[0] = (byte)Codec;
        span[1] = IsKeyframe ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], X);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], Y);
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], Width);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], Height);
        BinaryPrimitives.WriteUInt32LittleEndian(span[10..], Sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(span[14..], (uint)Payload.Length);
        Payload.Span.CopyTo(span[HeaderBytes..]);
        return body;
    }

    public static bool TryDecode(ReadOnlyMemory<byte> body, out VideoFrame frame)
    {
        frame = default;
        var span = body.Span;
        if (span.Length < HeaderBytes) return false;
        // The length is read before anything else so the total can be checked. For example, a
        // payloadLength of 100 requires a body of exactly 118 bytes. Because int plus uint is
        // computed as long, a huge length field fails the comparison instead of wrapping.
        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(span[14..]);
        if (span.Length != HeaderBytes + payloadLength) return false;
        // Payload is a slice of the caller's body, not a copy. The decoded frame reflects any
        // later change to that buffer.
        frame = new VideoFrame(
            (ShadowVideoCodec)span[0],
            span[1] != 0,
            BinaryPrimitives.ReadUInt16LittleEndian(span[2..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[6..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[8..]),
            BinaryPrimitives.ReadUInt32LittleEndian(span[10..]),
            body.Slice(HeaderBytes, (int)payloadLength));
        return true;
    }
}
