namespace Melmera.Shadowing;

using System.Buffers.Binary;

/// <summary>
/// One independently-decodable unit of a captured display: a rectangle of the
/// framebuffer together with its JPEG bytes.
///
/// <para>Wire body (little-endian):</para>
/// <code>
///   uint32 regionId   identifies the rectangle.
///   uint16 x, y, width, height   rectangle origin and size in pixels.
///   uint8  isKeyframe 1 = keyframe, 0 = not.
///   uint32 jpegLength
///   byte[] jpeg
/// </code>
/// </summary>
public readonly record struct FrameRegion(
    uint RegionId, ushort X, ushort Y, ushort Width, ushort Height,
    bool IsKeyframe, ReadOnlyMemory<byte> Jpeg)
{
    /// <summary>
    /// The header is 17 bytes. jpegLength sits at offset 13, right after the one-byte keyframe
    /// flag.
    /// </summary>
    private const int HeaderBytes = 4 + 2 + 2 + 2 + 2 + 1 + 4;

    public byte[] Encode()
    {
        var body = new byte[HeaderBytes + Jpeg.Length];
        var span = body.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, RegionId);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], X);
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], Y);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], Width);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], Height);
        span[12] = IsKeyframe ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32LittleEndian(span[13..], (uint)Jpeg.Length);
        Jpeg.Span.CopyTo(span[HeaderBytes..]);
        return body;
    }

    /// <summary>
    /// Returns false rather than a partially-read region when <paramref name="body"/>
    /// is not exactly as long as its own header claims.
    /// </summary>
    public static bool TryDecode(ReadOnlyMemory<byte> body, out FrameRegion region)
    {
        region = default;
        var span = body.Span;
        if (span.Length < HeaderBytes) return false;
        // The length field is read only after the fixed header is known to be present.
        var jpegLength = BinaryPrimitives.ReadUInt32LittleEndian(span[13..]);
        // An int plus a uint is evaluated as long, so a huge jpegLength cannot wrap. Trailing and
        // missing bytes both fail. A 100-byte JPEG needs exactly 117 bytes of body.
        if (span.Length != HeaderBytes + jpegLength) return false;
        // The JPEG slice shares body's memory and is not copied. The int cast is in range because
        // the length just matched span.Length.
        region = new FrameRegion(
            BinaryPrimitives.ReadUInt32LittleEndian(span),
            BinaryPrimitives.ReadUInt16LittleEndian(span[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[6..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[8..]),
            BinaryPrimitives.ReadUInt16LittleEndian(span[10..]),
            span[12] != 0,
            body.Slice(HeaderBytes, (int)jpegLength));
        return true;
    }
}
