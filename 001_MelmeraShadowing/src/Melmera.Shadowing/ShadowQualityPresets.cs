/*
 * Holds the four fixed string tokens a viewer can send as its preference.
 */
namespace Melmera.Shadowing;

/// <summary>
/// Viewer preference tokens.
/// </summary>
public static class ShadowQualityPresets
{
    public const string Auto = "auto";
    public const string Sharp = "sharp";
    public const string Smooth = "smooth";
    public const string Bandwidth = "bandwidth";
}
