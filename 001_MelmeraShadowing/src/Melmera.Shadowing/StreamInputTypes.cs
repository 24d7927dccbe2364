/*
 * Four fixed-size input records each pack their fields into a little-endian byte array with Encode
 * and unpack them with TryDecode. TryDecode rejects any body whose length differs from the
 * record's exact size. There is no header or type tag, so the caller must know which record a body
 * holds before decoding it. Each Encode and TryDecode pair must use matching offsets, so changing
 * one means changing the other.
 */
using System;
using System.Buffers.Binary;

namespace Melmera.Shadowing;

/// <summary>
/// Input messages spoken over the binary stream channel as fixed-size
/// little-endian structs.
/// </summary>
public readonly record struct InputMouseMove(ushort XNorm, ushort YNorm)
{
    /// <summary>
    /// Two ushort coordinates give 4 bytes (X at offset 0, Y at offset 2), and this is the only one
    /// of the four records without a Sequence field.
    /// </summary>
    private const int SizeBytes = 4;

    public byte[] Encode()
    {
        byte[] bytes = new byte[SizeBytes];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, XNorm);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(2), YNorm);
        return bytes;
    }

    public static bool TryDecode(ReadOnlySpan<byte> body, out InputMouseMove move)
    {
        move = default;
        // Only an exact length is accepted, so a 3-byte or 5-byte body returns false and leaves
        // move as default.
        if (body.Length != SizeBytes) return false;
        move = new InputMouseMove(
            BinaryPrimitives.ReadUInt16LittleEndian(body),
            BinaryPrimitives.ReadUInt16LittleEndian(body[2..]));
        return true;
    }
}

public readonly record struct InputMouseButton(uint Sequence, byte Button, bool Down, ushort XNorm, ushort YNorm)
{
    /// <summary>
    /// The total is 10 bytes: Sequence at 0–3, Button at 4, the Down flag at 5, XNorm at 6–7 and
    /// YNorm at 8–9.
    /// </summary>
    private const int SizeBytes = 4 + 1 + 1 + 2 + 2;

    public byte[] Encode()
    {
        byte[] bytes = new byte[SizeBytes];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, Sequence);
        span[4] = Button;
        span[5] = Down ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], XNorm);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], YNorm);
        return bytes;
    }

    public static bool TryDecode(ReadOnlySpan<byte> body, out InputMouseButton button)
    {
        button = default;
        if (body.Length != SizeBytes) return false;
        // Any nonzero byte at offset 5 decodes as Down, so a body holding 2 there re-encodes with
        // 1.
        button = new InputMouseButton(
            BinaryPrimitives.ReadUInt32LittleEndian(body),
            body[4],
            body[5] != 0,
            BinaryPrimitives.ReadUInt16LittleEndian(body[6..]),
            BinaryPrimitives.ReadUInt16LittleEndian(body[8..]));
        return true;
    }
}

public readonly record struct InputScroll(uint Sequence, short DeltaX, short DeltaY)
{
    /// <summary>
    /// The total is 8 bytes, and the signed deltas allow scrolling in either direction within
    /// -32768..32767 per axis.
    /// </summary>
    private const int SizeBytes = 4 + 2 + 2;

    public byte[] Encode()
    {
        byte[] bytes = new byte[SizeBytes];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, Sequence);
        BinaryPrimitives.WriteInt16LittleEndian(span[4..], DeltaX);
        BinaryPrimitives.WriteInt16LittleEndian(span[6..], DeltaY);
        return bytes;
    }

    public static bool TryDecode(ReadOnlySpan<byte> body, out InputScroll scroll)
    {
        scroll = default;
        if (body.Length != SizeBytes) return false;
        scroll = new InputScroll(
            BinaryPrimitives.ReadUInt32LittleEndian(body),
            BinaryPrimitives.ReadInt16LittleEndian(body[4..]),
            BinaryPrimitives.ReadInt16LittleEndian(body[6..]));
        return true;
    }
}

public readonly record struct InputKey(uint Sequence, bool Down, ushort VirtualKey, ushort ScanCode, ushort Flags)
{
    /// <summary>
    /// The total is 11 bytes, because the single Down byte at offset 4 pushes the three ushorts to
    /// unaligned offsets 5, 7 and 9.
    /// </summary>
    private const int SizeBytes = 4 + 1 + 2 + 2 + 2;

    public byte[] Encode()
    {
        byte[] bytes = new byte[SizeBytes];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, Sequence);
        span[4] = Down ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(span[5..], VirtualKey);
        BinaryPrimitives.WriteUInt16LittleEndian(span[7..], ScanCode);
        BinaryPrimitives.WriteUInt16LittleEndian(span[9..], Flags);
        return bytes;
    }

    public static bool TryDecode(ReadOnlySpan<byte> body, out InputKey key)
    {
        key = default;
        if (body.Length != SizeBytes) return false;
        key = new InputKey(
            BinaryPrimitives.ReadUInt32LittleEndian(body),
            body[4] != 0,
            BinaryPrimitives.ReadUInt16LittleEndian(body[5..]),
            BinaryPrimitives.ReadUInt16LittleEndian(body[7..]),
            BinaryPrimitives.ReadUInt16LittleEndian(body[9..]));
        return true;
    }
}
