using System.Buffers.Binary;

namespace Melmera.Shadowing;

/// <summary>
/// Receiver-side acknowledgement for an ordered input message, carrying the sequence
/// number it acknowledges.
/// </summary>
public readonly record struct InputAck(uint Sequence)
{
    private const int SizeBytes = 4;

    public byte[] Encode()
    {
        var bytes = new byte[SizeBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Sequence);
        return bytes;
    }

    /// <summary>
    /// A span is enough here because nothing from body is kept, unlike the Memory-based chunk
    /// decoders.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> body, out InputAck ack)
    {
        ack = default;
        // Exactly 4 bytes; a shorter or longer body, including one with trailing bytes, is
        // rejected.
        if (body.Length != SizeBytes)
        {
            return false;
        }
        ack = new InputAck(BinaryPrimitives.ReadUInt32LittleEndian(body));
        return true;
    }
}
