/*
 * Encodes and decodes one 16-bit PCM sample as a 4-bit IMA ADPCM code. The caller holds the
 * predictor and step index and passes them by ref, so a stream of calls carries the same state
 * from sample to sample. EncodeSample picks the code and then runs DecodeSample on it, so the
 * encoder's state always moves exactly as the decoder's will.
 */
namespace Melmera.Shadowing;

/// <summary>The per-sample IMA ADPCM step (standard IMA/DVI tables) behind <see cref="ImaAdpcmEncoder"/> and <see cref="ImaAdpcmDecoder"/>.</summary>
internal static class ImaAdpcm
{
    private static readonly int[] IndexTable = [-1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8];

    private static readonly int[] StepTable =
    [
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97,
        107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
        876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871,
        5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623,
        27086, 29794, 32767,
    ];

    /// <summary>
    /// Worked example with stepIndex 0 (step 7), predictor 0 and sample 20: diff 20 sets 4 and
    /// leaves 13, 13 ≥ 3 sets 2 and leaves 10, and 10 ≥ 1 sets 1, so the code is 7. Decoding that
    /// code moves the predictor to 11 (0 + 7 + 3 + 1) and the step index to 8.
    /// </summary>
    public static int EncodeSample(short sample, ref int predictor, ref int stepIndex)
    {
        var step = StepTable[stepIndex];
        var diff = sample - predictor;
        var code = 0;
        if (diff < 0)
        {
            code = 8;
            diff = -diff;
        }

        if (diff >= step) { code |= 4; diff -= step; }
        if (diff >= step >> 1) { code |= 2; diff -= step >> 1; }
        if (diff >= step >> 2) { code |= 1; }

        // Track the decoder exactly so both sides stay in step.
        DecodeSample((byte)code, ref predictor, ref stepIndex);
        return code;
    }

    public static short DecodeSample(byte code, ref int predictor, ref int stepIndex)
    {
        var step = StepTable[stepIndex];
        var delta = step >> 3;
        if ((code & 4) != 0) delta += step;
        if ((code & 2) != 0) delta += step >> 1;
        if ((code & 1) != 0) delta += step >> 2;
        // Clamping keeps the predictor inside the short range, so the cast on return cannot wrap;
        // the step index is clamped the same way so it stays a valid index into StepTable.
        predictor = Math.Clamp((code & 8) != 0 ? predictor - delta : predictor + delta, short.MinValue, short.MaxValue);
        stepIndex = Math.Clamp(stepIndex + IndexTable[code & 0x0f], 0, StepTable.Length - 1);
        return (short)predictor;
    }
}
