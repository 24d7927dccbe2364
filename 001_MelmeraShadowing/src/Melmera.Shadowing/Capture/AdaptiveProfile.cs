using System;

namespace Melmera.Shadowing;

/// <summary>Frame-interval and quality bounds the adaptive controller may move within, per
/// viewer-selected preset.</summary>
public readonly record struct AdaptiveProfile(string Name, int MinIntervalMs, int MaxIntervalMs, int MinQuality, int MaxQuality)
{
    public const int MaxAllowedQuality = 90;
    public const int MaxFpsCap = 30;

    public static readonly AdaptiveProfile Auto = new("auto", 33, 250, 35, 80);
    public static readonly AdaptiveProfile Sharp = new("sharp", 33, 250, 70, 90);
    public static readonly AdaptiveProfile Smooth = new("smooth", 33, 120, 30, 60);
    public static readonly AdaptiveProfile Bandwidth = new("bandwidth", 200, 500, 25, 50);

    /// <summary>Picks the preset by name (unknown names fall back to <see cref="Auto"/>) and,
    /// when <paramref name="maxFps"/> is positive, raises the minimum frame interval to honour
    /// that frame-rate cap within the preset's bounds.</summary>
    public static AdaptiveProfile Resolve(string? preset, int maxFps)
    {
        // Null, surrounding whitespace and letter case are ignored.
        AdaptiveProfile profile = (preset ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "sharp" => Sharp,
            "smooth" => Smooth,
            "bandwidth" => Bandwidth,
            _ => Auto,
        };

        if (maxFps > 0)
        {
            // maxFps is capped at 30, e.g. 60 becomes 30 and gives 1000 / 30 = 33 ms.
            int fps = Math.Clamp(maxFps, 1, MaxFpsCap);
            // The preset bounds win over the cap, e.g. maxFps 10 gives 100 ms but the bandwidth
            // preset raises it to 200.
            int interval = Math.Clamp(1000 / fps, profile.MinIntervalMs, profile.MaxIntervalMs);
            // Only the minimum moves, and it stays within min..max.
            profile = profile with { MinIntervalMs = interval };
        }

        return profile;
    }

    public ShadowAdaptiveController CreateController(int currentIntervalMs, int currentQuality)
    {
        return new ShadowAdaptiveController(currentIntervalMs, currentQuality, MinIntervalMs, MaxIntervalMs, MinQuality, MaxQuality);
    }
}
