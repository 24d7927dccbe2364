/*
 * Decides whether an update should install by comparing the installed Version with a forced pin,
 * an explicit target or the latest release. Resolve returns an UpdatePlan holding the chosen
 * version string, whether it came from the pin, and whether to skip and why. CheckIsUpToDate
 * applies the same pin rule but answers only yes or no.
 */
namespace Melmera.Cli;

internal static class UpdateTargetLogic
{
    internal static bool IsSameRelease(Version installed, Version target)
    {
        return installed.Major == target.Major
            && installed.Minor == target.Minor
            && installed.Build == target.Build;
    }

    internal static bool IsUpToDate(Version installed, Version target)
    {
        return installed >= target || IsSameRelease(installed, target);
    }

    internal static bool SatisfiesPin(Version installed, Version pin)
    {
        // Either an exact match, or a three-part pin like 1.2.3 (revision -1) that any installed
        // 1.2.3.x satisfies.
        return installed == pin || (pin.Revision < 0 && installed.Revision >= 0 && IsSameRelease(installed, pin));
    }

    internal static UpdatePlan Resolve(Version installed, string latestVersion, string? explicitTarget, string? forcedPin, bool force)
    {
        // A pin that parses takes effect only when there is no explicit target, and it ignores
        // force.
        if (explicitTarget is null && forcedPin is not null && Version.TryParse(forcedPin, out var forcedPinVersion))
        {
            return SatisfiesPin(installed, forcedPinVersion)
                ? new UpdatePlan(forcedPin, true, true, $"Already on the forced version {forcedPin}.")
                : new UpdatePlan(forcedPin, true, false, null);
        }

        var targeted = explicitTarget ?? latestVersion;
        // If force is set or the target does not parse, this falls through to installing the
        // target string.
        if (!force && Version.TryParse(targeted, out var targetVersion))
        {
            if (installed >= targetVersion)
                return new UpdatePlan(targeted, false, true, "Already up to date.");
            if (IsSameRelease(installed, targetVersion))
                return new UpdatePlan(targeted, false, true,
                    $"Skipping {targetVersion}: same release as installed {installed} " +
                    "(only the build number differs). Use --force to install anyway.");
        }

        return new UpdatePlan(targeted, false, false, null);
    }

    internal static bool CheckIsUpToDate(Version installed, string latestVersionRaw, string? forcedPin)
    {
        if (forcedPin is not null && Version.TryParse(forcedPin, out var forcedPinVersion))
            return SatisfiesPin(installed, forcedPinVersion);

        // An unparseable latest version counts as not up to date.
        return Version.TryParse(latestVersionRaw, out var remoteVersion) && IsUpToDate(installed, remoteVersion);
    }

    internal sealed record UpdatePlan(
        string TargetVersion,
        bool IsForcedPin,
        bool SkipInstall,
        string? SkipReason);
}
