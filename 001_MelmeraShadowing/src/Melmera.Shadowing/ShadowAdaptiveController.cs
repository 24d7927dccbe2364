namespace Melmera.Shadowing;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Adapts the capture loop by transport congestion, not user presets. It waits
/// for actual encoded-frame flush time rather than queue depth alone: a single
/// 32 ms write can starve the newer-only user queue while its byte count is
/// still meaningless. The loop then speeds up or slows down within fixed sanity
/// bounds, without an unbounded queue. Quality is a second resource axis: keep
/// it high while latency is healthy, then trade it for responsiveness.
/// </summary>
[SuppressMessage(
    "Performance",
    "CA1859:Use concrete types when possible for improved performance",
    Justification = "The appliance project keeps one source layout so the hardware AOT profile and source-contract checks cannot drift apart.")]
public sealed class ShadowAdaptiveController
{
    public const int MinIntervalMs = 33;
    public const int MaxIntervalMs = 250;
    public const int IdleIntervalMs = 120;
    public const int MinQuality = 35;
    public const int MaxQuality = 80;
    private const double CongestedRatio = 0.8; //  slow down past this
    private const double HealthyRatio = 0.4;   //  speed up below this
    private const int SpeedUpStepMs = 32;      //  recover throughput quickly
    private const int SlowDownStepMs = 12;     //  slow down smoothly without over-shooting into idle
    private const int QualityStep = 5;          //  conservative JPEG ladder step

    private readonly int minIntervalMs, maxIntervalMs, minQuality, maxQuality;
    public int IntervalMs { get; private set; }
    public int Quality { get; private set; }

    public ShadowAdaptiveController(int startIntervalMs = 66, int startQuality = 70)
        : this(startIntervalMs, startQuality, MinIntervalMs, MaxIntervalMs, MinQuality, MaxQuality) { }

    public ShadowAdaptiveController(int startIntervalMs, int startQuality, int minIntervalMs, int maxIntervalMs, int minQuality, int maxQuality)
    {
        // Bounds are validated once here; every later step only clamps against them.
        if (minIntervalMs <= 0 || maxIntervalMs < minIntervalMs || minQuality < 1 || maxQuality < minQuality || maxQuality > 100)
            throw new ArgumentOutOfRangeException(nameof(maxQuality), "bounds must satisfy 0 < minInterval <= maxInterval and 1 <= minQuality <= maxQuality <= 100");
        this.minIntervalMs = minIntervalMs; this.maxIntervalMs = maxIntervalMs;
        this.minQuality = minQuality; this.maxQuality = maxQuality;
        // Start values outside the bounds are clamped, not rejected.
        IntervalMs = Math.Clamp(startIntervalMs, minIntervalMs, maxIntervalMs);
        Quality = Math.Clamp(startQuality, minQuality, maxQuality);
    }
    public (int MinIntervalMs, int MaxIntervalMs, int MinQuality, int MaxQuality) Bounds =>
        (minIntervalMs, maxIntervalMs, minQuality, maxQuality);

    /// <param name="regionCount">Number of regions in the batch; zero or less
    /// means there was nothing to send.</param>
    /// <param name="frameMillis">Wall time spent capturing, encoding and
    /// flushing one batch. Waiting for the async write is intentional.</param>
    /// <param name="idleMillis">Bounded wait for the viewer's next app-level
    /// pointer event. Counting that intentional wait as transport cost would
    /// make a remote desktop artificially appear congested. Subtracting only a
    /// non-negative observed wait prevents callers from creating impossible
    /// relief.</param>
    public void Observe(int regionCount, double frameMillis, double idleMillis = 0)
    {
        if (regionCount <= 0)
        {
            //  No visible work: back off toward a gentle steady-state
            //  instead of the fastest moving-frame cadence. Do not sleep
            //  indefinitely: local motion must resume within hundreds of
            //  milliseconds.
            IntervalMs = Math.Clamp(StepToward(IntervalMs, IdleIntervalMs, SlowDownStepMs), minIntervalMs, maxIntervalMs);
            // Idle batches also restore quality, since nothing heavy is being sent.
            Quality = Math.Min(maxQuality, Quality + QualityStep);
            return;
        }
        // A negative idle wait is ignored, and the result never drops below zero. For example, 40
        // ms of frame time with 30 ms idle counts as 10 ms of transport cost.
        double effectiveFrame = Math.Max(0, frameMillis - Math.Max(0, idleMillis));
        double interval = IntervalMs;
        // At 66 ms, a batch of at least 52.8 ms slows to 78 ms and lowers quality by 5. One of at
        // most 26.4 ms speeds up to 34 ms. Anything between the two ratios leaves both values
        // unchanged.
        if (effectiveFrame >= interval * CongestedRatio)
        {
            IntervalMs = Math.Min(maxIntervalMs, IntervalMs + SlowDownStepMs);
            Quality = Math.Max(minQuality, Quality - QualityStep);
        }
        else if (effectiveFrame <= interval * HealthyRatio)
        {
            // The speed-up step is larger than the slow-down step, so recovery takes fewer batches
            // than backing off.
            IntervalMs = Math.Max(minIntervalMs, IntervalMs - SpeedUpStepMs);
            Quality = Math.Min(maxQuality, Quality + QualityStep);
        }
    }

    private static int StepToward(int current, int target, int step) => current < target
        ? Math.Min(target, current + step)
        : current > target ? Math.Max(target, current - step) : current;
}
