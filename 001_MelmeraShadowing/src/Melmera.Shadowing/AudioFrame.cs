using System.Buffers.Binary;

namespace Melmera.Shadowing;

/// <summary>
/// One upstream audio frame, body of <see cref="ShadowMessageType.AudioFrame"/>.
/// One frame is one packet; the stream needs no reassembly.
/// </summary>
/// <remarks>
/// Layout (little-endian), then XChaCha20-Poly1305:
/// <code>
///   Sequence   : uint32        own monotonic counter
///   SampleRate : uint32        Hz
///   Channels   : byte          1..2
///   Codec      : byte          1 = s16le interleaved PCM
///   Samples    : uint16        samples this frame carries
///   PayLen     : uint32
///   Payload    : PayLen bytes
/// </code>
/// </remarks>
public readonly record struct AudioFrame(
    uint Sequence,
    uint SampleRate,
    byte Channels,
    byte Codec,
    ushort Samples,
    ReadOnlyMemory<byte> Payload)
{
    /// <summary>
    /// 16 = 4 (Sequence) + 4 (SampleRate) + 1 (Channels) + 1 (Codec) + 2 (Samples) + 4 (PayLen);
    /// the offsets in Encode and TryDecode must follow this sum.
    /// </summary>
    public const int HeaderBytes = 16;

    /// <summary>Raw per-frame payload ceiling.</summary>
    public const int MaxPayloadBytes = 8 * 1024;

    public byte[] Encode()
    {
        var bytes = new byte[HeaderBytes + Payload.Length];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, Sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], SampleRate);
        span[8] = Channels;
        span[9] = Codec;
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], Samples);
        // The length is written from the actual payload, so Encode never emits a PayLen that
        // disagrees with the bytes that follow.
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], (uint)Payload.Length);
        Payload.Span.CopyTo(span[HeaderBytes..]);
        return bytes;
    }

    /// <summary>False rejects a truncated, oversized, or bad-channel-count frame.</summary>
    public static bool TryDecode(ReadOnlyMemory<byte> body, out AudioFrame frame)
    {
        frame = default;
        var span = body.Span;
        if (span.Length < HeaderBytes)
        {
            return false;
        }
        // Checked against the ceiling before the int cast below, so that cast cannot produce a
        // negative length.
        var payloadLen = BinaryPrimitives.ReadUInt32LittleEndian(span[12..]);
        // Exact equality also rejects trailing bytes after the payload.
        if (payloadLen > MaxPayloadBytes || span.Length != HeaderBytes + payloadLen)
        {
            return false;
        }
        var channels = span[8];
        // Only the channel count is range-checked; the other header fields pass through as read.
        if (channels is < 1 or > 2)
        {
            return false;
        }
        // Payload is a slice of body, not a copy, so body must stay unchanged while the frame is
        // in use.
        frame = new AudioFrame(
            BinaryPrimitives.ReadUInt32LittleEndian(span),
            BinaryPrimitives.ReadUInt32LittleEndian(span[4..]),
            channels,
            span[9],
            BinaryPrimitives.ReadUInt16LittleEndian(span[10..]),
            body.Slice(HeaderBytes, (int)payloadLen));
        return true;
    }
}
