/*
 * Turns raw captured PCM into mono 16 kHz 16-bit frames of 320 samples (20 ms). Push averages each
 * call's bytes into mono floats and walks a fractional read position across them with linear
 * interpolation. Each resampled value goes to Emit, which fills a reused frame buffer and returns
 * a copy of every completed frame. The read position, last input sample, partial frame and silence
 * counters carry over between calls, so one instance must see a single stream in order.
 */
using System;
using System.Collections.Generic;

namespace Melmera.Shadowing;

/// <summary>Downmixes captured PCM (16-bit or 32-bit float, any channel count) to mono,
/// resamples it linearly to 16 kHz and packs it into 20 ms frames of 16-bit samples. Frames
/// stay silent past a hangover period are dropped.</summary>
public sealed class AudioFramePacker
{
    public const int TargetSampleRate = 16000;
    public const int FrameSamples = 320;
    public const int SilenceHangoverMs = 500;
    public const float SilenceThreshold = 0.002f;

    private readonly int sourceRate;
    private readonly int sourceChannels;
    private readonly bool sourceIsFloat32;
    private int frameFill;
    private double position;
    private float previousSample;
    private bool hasPrevious;
    private int silentFramesInARow;
    private float framePeak;
    private readonly short[] frame = new short[FrameSamples];
    /// <summary>
    /// 500 * 16000 / (320 * 1000) = 25, so 25 silent frames in a row still pass and later ones are
    /// dropped until a frame with sound resets the count.
    /// </summary>
    private readonly int hangoverFrames = SilenceHangoverMs * TargetSampleRate / (FrameSamples * 1000);

    public AudioFramePacker(int sourceSampleRate, int sourceChannels, bool sourceIsFloat32)
    {
        if (sourceSampleRate <= 0 || sourceChannels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceSampleRate));
        }

        sourceRate = sourceSampleRate;
        this.sourceChannels = sourceChannels;
        this.sourceIsFloat32 = sourceIsFloat32;
    }

    /// <summary>Number of silent frames dropped so far.</summary>
    public long GatedFrames { get; private set; }

    public List<short[]> Push(ReadOnlySpan<byte> bytes)
    {
        var frames = new List<short[]>();
        int bytesPerSample = sourceIsFloat32 ? 4 : 2;
        // Trailing bytes that do not fill a whole sample across all channels are not counted.
        int sampleCount = bytes.Length / (bytesPerSample * sourceChannels);
        if (sampleCount == 0)
        {
            return frames;
        }

        var mono = new float[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            float sum = 0f;
            for (int channel = 0; channel < sourceChannels; channel++)
            {
                int offset = (i * sourceChannels + channel) * bytesPerSample;
                sum += sourceIsFloat32
                    ? BitConverter.ToSingle(bytes.Slice(offset, 4))
                    : BitConverter.ToInt16(bytes.Slice(offset, 2)) / 32768f;
            }
            mono[i] = sum / sourceChannels;
        }

        // Input samples advanced per output sample; at 48 kHz this is 3.0, so every third input
        // sample is taken.
        double step = sourceRate / (double)TargetSampleRate;
        // Runs only while index + 1 is still inside this buffer; the rest of the stretch is
        // finished on the next call.
        while (position < sampleCount - 1)
        {
            int index = (int)Math.Floor(position);
            double fraction = position - index;
            // After the rebasing below, position can start between -1 and 0, so the left neighbour
            // is the previous call's last sample.
            float left = index < 0 ? previousSample : mono[index];
            float right = mono[index + 1];
            float sample = (float)(left + (right - left) * fraction);
            Emit(sample, frames);
            position += step;
        }

        previousSample = mono[sampleCount - 1];
        hasPrevious = true;
        // Rebases position onto the next buffer; with 960 samples at step 3.0 the loop exits at
        // 960 and position becomes 0.
        position -= sampleCount;
        return frames;
    }

    private void Emit(float sample, List<short[]> output)
    {
        float clamped = Math.Clamp(sample, -1f, 1f);
        framePeak = Math.Max(framePeak, Math.Abs(clamped));
        frame[frameFill++] = (short)(clamped * 32767f);
        if (frameFill < FrameSamples)
        {
            return;
        }

        frameFill = 0;
        bool silent = framePeak < SilenceThreshold;
        framePeak = 0f;
        if (silent)
        {
            silentFramesInARow++;
            if (silentFramesInARow > hangoverFrames)
            {
                GatedFrames++;
                return;
            }
        }
        else
        {
            silentFramesInARow = 0;
        }

        // The frame array is refilled for the next frame, so each emitted frame is a copy.
        output.Add((short[])frame.Clone());
    }
}
