namespace Melmera.Daemon.Platform;

/// <summary>
/// Pure translation of the network's preferred update window from its
/// anchored zone into the device's local clock. Out of
/// <see cref="PlatformUpdater"/> so the conversion is testable without an
/// OS scheduler: <c>(anchored HH:mm) @ (anchored zone) -> (local HH:mm)</c>
/// at the current instant.
/// </summary>
internal static class UpdateScheduleCalculator
{
    /// <summary>
    /// Returns null for a blank time or zone, a time that doesn't parse as HH:mm, or a zone id that
    /// can't be found. Callers treat null as no window.
    /// </summary>
    internal static TimeOnly? ComputeLocalFireTime(
        string anchoredTime, string timeZoneId, DateTimeOffset nowUtc, TimeZoneInfo localZone)
    {
        if (string.IsNullOrWhiteSpace(anchoredTime) ||
            string.IsNullOrWhiteSpace(timeZoneId)) return null;
        if (!TimeOnly.TryParseExact(anchoredTime.Trim(), "HH:mm", out var anchored)) return null;

        TimeZoneInfo zone;
        try { zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim()); }
        catch (Exception) { return null; }

        // Next moment in the anchored zone that reads the anchored time; then
        // translate that instant to local.
        var anchoredNow = TimeZoneInfo.ConvertTime(nowUtc, zone).DateTime;
        var today = anchoredNow.Date + anchored.ToTimeSpan();
        // A target equal to the current anchored time counts as passed, so it rolls to tomorrow.
        var next = today <= anchoredNow ? today.AddDays(1) : today;
        // Skip spring-forward gaps (2:00 -> 3:00: there is no 02:30).
        while (zone.IsInvalidTime(next)) next = next.AddMinutes(30);

        // Pin the wall time to the anchored zone's offset before
        // converting it to the local zone.
        var instant = new DateTimeOffset(next, zone.GetUtcOffset(next));
        // Only the time of day survives. For example, 04:00 in New York at UTC-4 becomes 08:00 on
        // a UTC device.
        return TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(instant, localZone).DateTime);
    }
}
