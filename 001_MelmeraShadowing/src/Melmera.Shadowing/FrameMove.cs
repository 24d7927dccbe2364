/*
 * Serializes a moved framebuffer rectangle to a fixed little-endian body and parses it back.
 * Encode writes the six uint16 fields in declaration order at two-byte steps. TryDecode reads the
 * same offsets, so the two methods must change together.
 */
namespace Melmera.Shadowing;

using System.Buffers.Binary;

/// <summary>
/// A rectangle of the host framebuffer that moved from a source origin to a
/// destination origin. X/Y order matches <see cref="FrameRegion"/>.
/// </summary>
public readonly record struct FrameMove(
    ushort SrcX, ushort SrcY,
    ushort DstX, ushort DstY,
    ushort Width, ushort Height)
{
    /// <summary>
    /// The body is always 12 bytes: six uint16 fields and no length prefix.
    /// </summary>
    private const int SizeBytes = 2 + 2 + 2 + 2 + 2 + 2;

    public byte[] Encode()
    {
        var body = new byte[SizeBytes];
        var span = body.AsSpan();
        BinaryPrimitives.WriteUInt16LittleEndian(span, SrcX);
        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], SrcY);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], DstX);
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], DstY);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], Width);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], Height);
        return body;
    }

    public static bool TryDecode(ReadOnlyMemory<byte> body, out FrameMove move)
    {
        move = default;
        var span = body.Span;
        // The length must match exactly. A shorter or longer body returns false with move left at
        // default, so trailing bytes are rejected, not ignored.
        if (span.Length != SizeBytes) return false;
        move = new FrameMove(
            BinaryPrimitives.ReadUInt16LittleEndian(span),
            BinaryPrimitives.ReadUInt16LittleEndian(span[2..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[6..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[8..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[10..]));
        return true;
    }
}
