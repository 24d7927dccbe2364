using System;

namespace Melmera.Shadowing;

// Capture-algorithm wire vocabulary for shadow.start.
public static class ShadowCaptureAlgorithms
{
    public const string DirtyBlocks = "dirty_blocks";
    public const string DesktopDuplication = "desktop_duplication";

    // Anything other than desktop duplication folds back to the dirty-blocks baseline.
    public static string Normalize(string value)
    {
        // Null, empty and unknown names all map to dirty blocks, so the result is always one of
        // the two constants.
        return string.Equals(value, DesktopDuplication, StringComparison.OrdinalIgnoreCase)
            ? DesktopDuplication
            : DirtyBlocks;
    }
}
