namespace Melmera.Shadowing;

/// <summary>
/// Adjusts the desired video bitrate from feedback. Lost fragments, dropped frames, queue
/// pressure, or an RTT spike cut the target (multiplicative decrease); a clean feedback
/// interval with a shallow queue raises it (additive increase). The result is clamped, and
/// the per-frame byte ceiling it implies (<see cref="TargetBytesPerFrame"/>) is what the
/// encoder and packetizer are held to.
/// </summary>
public sealed class ShadowBitrateController
{
    public const double HighLossRatio = 0.05;
    public const double LowLossRatio = 0.01;
    public const double DecreaseFactor = 0.75;
    public const int HighQueueDepth = 4;
    public const double RttSpikeFactor = 1.5;

    // Default reorder budget, in shards.
    public const int ReorderShardBudget = 32;

    private readonly int minKbps;
    private readonly int maxKbps;
    private readonly int increaseKbps;
    private readonly int shardLen;
    private readonly int reorderShardBudget;
    private double rttBaselineMs;

    public ShadowBitrateController(
        int minKbps = 500,
        int maxKbps = 20_000,
        int startKbps = 4_000,
        int increaseKbps = 500,
        int shardLen = ShadowStreamProtocol.DefaultShardLenBytes,
        int reorderShardBudget = ReorderShardBudget)
    {
        if (minKbps <= 0 || maxKbps < minKbps)
        {
            throw new ArgumentOutOfRangeException(nameof(maxKbps), maxKbps, "require 0 < minKbps <= maxKbps");
        }
        if (shardLen <= 0 || shardLen > VideoStreamPacketizer.MaxShardLen)
        {
            throw new ArgumentOutOfRangeException(
                nameof(shardLen), shardLen, $"shardLen must be 1..{VideoStreamPacketizer.MaxShardLen}");
        }
        if (reorderShardBudget <= 0 || reorderShardBudget > 64)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reorderShardBudget), reorderShardBudget, "reorder budget must be 1..64");
        }
        this.minKbps = minKbps;
        this.maxKbps = maxKbps;
        // An increase step of zero or less is raised to 1 kbps, so a clean interval always moves
        // the target up until it reaches maxKbps.
        this.increaseKbps = Math.Max(1, increaseKbps);
        this.shardLen = shardLen;
        this.reorderShardBudget = reorderShardBudget;
        // The start value is clamped as well. With min 500 and max 20000, a start of 100 begins at
        // 500.
        TargetBitrateKbps = Math.Clamp(startKbps, minKbps, maxKbps);
        // A region larger than the receiver's reorder budget would be silently evicted
        // (undecodable garbage) instead of dropped cleanly. Pinning the ceiling here keeps
        // every encoder/packetizer call site within MaxFrameBytes by construction and
        // delivers exactly the budget the configuration has admitted.
        MaxFrameBytes = reorderShardBudget * shardLen;
    }

    public int TargetBitrateKbps { get; private set; }

    /// <summary>512 KiB at the defaults (32 × 16 KiB).</summary>
    public int MaxFrameBytes { get; }

    public void Observe(ShadowStreamStats stats)
    {
        // Widened to long before adding, so the sum cannot overflow. An interval with no fragments
        // counts as zero loss.
        var totalFragments = (long)stats.FragmentsReceived + stats.FragmentsLost;
        var lossRatio = totalFragments > 0 ? (double)stats.FragmentsLost / totalFragments : 0.0;
        var rttSpike = false;
        // An RTT of zero or less is treated as no sample. The first real sample only seeds the
        // baseline and cannot be a spike.
        if (stats.RttMs > 0)
        {
            if (rttBaselineMs <= 0)
            {
                rttBaselineMs = stats.RttMs;
            }
            else
            {
                // The spike is tested against the baseline before the sample is blended in.
                // Baseline 40 ms and sample 70 ms: 70 > 60, so it is a spike, and the baseline
                // becomes 32 + 14 = 46 ms.
                rttSpike = stats.RttMs > rttBaselineMs * RttSpikeFactor;
                rttBaselineMs = (rttBaselineMs * 0.8) + (stats.RttMs * 0.2);
            }
        }

        var congested = lossRatio >= HighLossRatio
            || stats.FramesDropped > 0
            || stats.QueueDepth >= HighQueueDepth
            || rttSpike;
        if (congested)
        {
            // Truncating multiply with a floor at minKbps: 4000 becomes 3000, then 2250, then
            // 1687.
            TargetBitrateKbps = Math.Max(minKbps, (int)(TargetBitrateKbps * DecreaseFactor));
        }
        else if (lossRatio < LowLossRatio && stats.QueueDepth <= 1)
        {
            TargetBitrateKbps = Math.Min(maxKbps, TargetBitrateKbps + increaseKbps);
        }
    }

    /// <summary>
    /// Upper bound on bytes per frame at the current target and capture cadence, capped at
    /// <see cref="MaxFrameBytes"/>.
    /// </summary>
    public int TargetBytesPerFrame(int fps)
    {
        // Kbps becomes bytes per second, then bytes per frame using integer division. 4000 kbps at
        // 30 fps is 500000 / 30 = 16666 bytes. A non-positive fps returns the full ceiling.
        return fps > 0 ? Math.Min(MaxFrameBytes, (TargetBitrateKbps * 1000 / 8) / fps) : MaxFrameBytes;
    }
}
