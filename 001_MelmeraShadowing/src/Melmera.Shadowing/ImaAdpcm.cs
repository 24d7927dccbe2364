namespace Melmera.Shadowing;

/// <summary>
/// IMA (DVI4) ADPCM for the shadow audio path. 16-bit PCM becomes 4-bit codes — a 4:1 cut that is
/// per-sample, so it adds no algorithmic delay beyond the packet it rides in.
///
/// ADPCM is adaptive, and a decoder that joins mid-stream decodes noise until it locks onto the
/// encoder's predictor. So audio is framed: every frame header carries the true predictor and
/// step index, so a decoder recovers at the next frame boundary rather than drifting forever.
/// </summary>
public sealed class ImaAdpcmEncoder
{
    public const int FrameHeaderBytes = 4;

    private int predictor;
    private int stepIndex;

    /// <summary>Encodes an even number of samples as one self-contained frame: a two-byte LE
    /// predictor, a one-byte step index, a zero reserved byte, then two samples per byte
    /// low-nibble-first.</summary>
    public byte[] EncodeFrame(ReadOnlySpan<short> samples)
    {
        // Each payload byte holds two samples and the decoder always yields two per byte, so an
        // odd count could not round-trip.
        if (samples.Length % 2 != 0)
        {
            throw new ArgumentException("sample count must be even", nameof(samples));
        }

        var frame = new byte[FrameHeaderBytes + samples.Length / 2];
        // The header records the state before this frame's samples are encoded, so the decoder
        // starts exactly where the encoder did.
        frame[0] = (byte)(predictor & 0xff);
        frame[1] = (byte)((predictor >> 8) & 0xff);
        frame[2] = (byte)stepIndex;
        frame[3] = 0;
        for (var i = 0; i < samples.Length; i += 2)
        {
            var low = ImaAdpcm.EncodeSample(samples[i], ref predictor, ref stepIndex);
            var high = ImaAdpcm.EncodeSample(samples[i + 1], ref predictor, ref stepIndex);
            // The first sample takes the low nibble. For example, codes 3 then 9 pack to 0x93.
            frame[FrameHeaderBytes + i / 2] = (byte)(low | (high << 4));
        }

        return frame;
    }

    /// <summary>
    /// After a reset, the next frame header carries predictor 0 and step index 0.
    /// </summary>
    public void Reset()
    {
        predictor = 0;
        stepIndex = 0;
    }
}

/// <summary>
/// Decodes one self-contained framed packet. There is no decoder instance on purpose: a framed
/// packet carries its own start state, so nothing has to survive between packets — which is what
/// lets a viewer that joins mid-stream recover at the next packet.
/// </summary>
public static class ImaAdpcmDecoder
{
    /// <summary>Returns null for a packet that cannot belong to the stream — shorter than the
    /// header or with a bad step index — so one corrupt frame drops out instead of being played as
    /// noise.</summary>
    public static short[]? DecodeFrame(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < ImaAdpcmEncoder.FrameHeaderBytes)
        {
            return null;
        }

        // The cast to short sign-extends. For example, bytes 0x00, 0x80 give -32768.
        int predictor = (short)(frame[0] | (frame[1] << 8));
        int stepIndex = frame[2];
        // A step index above 88 is treated as not belonging to the stream, and the whole frame is
        // dropped.
        if (stepIndex > 88)
        {
            return null;
        }

        var payload = frame.Length - ImaAdpcmEncoder.FrameHeaderBytes;
        // A frame of 4 + N bytes decodes to 2N samples. A header-only frame gives an empty array,
        // not null.
        var samples = new short[payload * 2];
        for (var i = 0; i < payload; i++)
        {
            var packed = frame[ImaAdpcmEncoder.FrameHeaderBytes + i];
            samples[i * 2] = ImaAdpcm.DecodeSample((byte)(packed & 0x0f), ref predictor, ref stepIndex);
            samples[i * 2 + 1] = ImaAdpcm.DecodeSample((byte)(packed >> 4), ref predictor, ref stepIndex);
        }

        return samples;
    }
}
