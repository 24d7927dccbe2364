using System;

namespace Melmera.Shadowing;

/// <summary>
/// Starts Static and keeps run counters between calls. Nothing here locks, so Observe calls must
/// not overlap.
/// </summary>
public sealed class ShadowContentClassifier
{
    public const double EnterMotionScore = 0.20;
    public const double ExitMotionScore = 0.05;
    public const int DwellFrames = 6;

    private readonly double enterScore;
    private readonly double exitScore;
    private readonly int dwellFrames;
    private int aboveHigh;
    private int belowLow;

    public ShadowContentClassifier(
        double enterMotionScore = EnterMotionScore,
        double exitMotionScore = ExitMotionScore,
        int dwellFrames = DwellFrames)
    {
        enterScore = enterMotionScore;
        exitScore = exitMotionScore;
        // The dwell is clamped to at least 1, so with a value of 1 a single qualifying frame
        // switches the mode.
        this.dwellFrames = Math.Max(1, dwellFrames);
    }

    // Software encoders get a higher enter threshold and a longer dwell, so
    // they stay Static longer than hardware encoders.
    public static ShadowContentClassifier ForEncoder(bool hardware)
    {
        // Hardware uses 0.20 with 6 frames. Software uses 0.40 with 12 frames. Both exit below
        // 0.05.
        return hardware
            ? new ShadowContentClassifier()
            : new ShadowContentClassifier(enterMotionScore: 0.40, exitMotionScore: ExitMotionScore, dwellFrames: 12);
    }

    public ShadowContentMode Mode { get; private set; } = ShadowContentMode.Static;

    // Asymmetric hysteresis on the clamped [0, 1] motion score: Motion is
    // entered after a sustained run at or above the enter score, and Static is
    // restored only after a sustained run strictly below the exit score. The
    // dead band between the two holds the current mode and resets both run
    // counters.
    public ShadowContentMode Observe(double motionScore)
    {
        var score = Math.Clamp(motionScore, 0d, 1d);
        if (Mode == ShadowContentMode.Static)
        {
            aboveHigh = score >= enterScore ? aboveHigh + 1 : 0;
            // Clearing the other mode's counter stops a stale run from counting after a switch.
            belowLow = 0;
            if (aboveHigh >= dwellFrames)
            {
                Mode = ShadowContentMode.Motion;
                // The counter is reset so that a later return to this mode starts a fresh run.
                aboveHigh = 0;
            }
        }
        else
        {
            belowLow = score < exitScore ? belowLow + 1 : 0;
            aboveHigh = 0;
            if (belowLow >= dwellFrames)
            {
                Mode = ShadowContentMode.Static;
                belowLow = 0;
            }
        }

        return Mode;
    }
}
