using System;
using System.Buffers.Binary;

namespace Melmera.Shadowing;

/// <summary>
/// Stream-side cursor update message carrying the cursor's position,
/// visibility and image.
///
/// Wire format (little-endian):
/// <code>
///   offset 0   : int32  X          (screen x, desktop coordinates)
///   offset 4   : int32  Y          (screen y)
///   offset 8   : u8     Visible    (0 or 1)
///   offset 9   : u32    CursorId
///   offset 13  : u32    PngLen
///   offset 17  : bytes  PngBytes   (length == PngLen; may be empty)
/// </code>
/// </summary>
public readonly record struct CursorUpdate(
    int X,
    int Y,
    bool Visible,
    uint CursorId,
    ReadOnlyMemory<byte> Png)
{
    /// <summary>
    /// 17 bytes, so the PNG bytes start at offset 17 with no padding between fields.
    /// </summary>
    private const int HeaderBytes = 4 + 4 + 1 + 4 + 4;

    /// <summary>Encode this update into a single byte[].</summary>
    public byte[] Encode()
    {
        byte[] buf = new byte[HeaderBytes + Png.Length];
        var span = buf.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span, X);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], Y);
        span[8] = Visible ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32LittleEndian(span[9..], CursorId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[13..], (uint)Png.Length);
        Png.Span.CopyTo(span[HeaderBytes..]);
        return buf;
    }

    /// <summary>Decode a cursor update from a wire message body.</summary>
    public static bool TryDecode(ReadOnlyMemory<byte> body, out CursorUpdate update)
    {
        update = default;
        var span = body.Span;
        if (span.Length < HeaderBytes) return false;
        int x = BinaryPrimitives.ReadInt32LittleEndian(span);
        int y = BinaryPrimitives.ReadInt32LittleEndian(span[4..]);
        bool vis = span[8] != 0;
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(span[9..]);
        uint pngLen = BinaryPrimitives.ReadUInt32LittleEndian(span[13..]);
        // The body must be exactly the header plus PngLen. With PngLen 100, only a 117-byte body
        // decodes; any trailing or missing bytes fail.
        if (span.Length != HeaderBytes + (int)pngLen) return false;
        // The Png slice shares memory with body and is not a copy, so that buffer must stay
        // unchanged while the update is in use.
        update = new CursorUpdate(x, y, vis, id, body.Slice(HeaderBytes, (int)pngLen));
        return true;
    }
}
