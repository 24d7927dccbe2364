using System.Collections.Concurrent;

namespace Melmera.Daemon.Shadowing;

/// <summary>
/// Suppresses repeated daemon safety events for a shadow session that arrive
/// within the configured window.
///
/// Keyed by shadow session id. The first event of any particular session id
/// always admits; subsequent events within the window are suppressed until the
/// window rolls over. Terminal events MUST be forwarded regardless — the
/// caller is responsible for not routing terminal events through this class.
/// </summary>
internal sealed class ShadowSessionEventCoalescer
{
    private readonly ConcurrentDictionary<ulong, long> lastAdmittedMs = new();

    public ShadowSessionEventCoalescer(TimeSpan window)
    {
        Window = window;
    }

    public TimeSpan Window { get; }

    /// <summary>
    /// Returns true when the caller should emit an event for this session id
    /// at or after <paramref name="nowMs"/>; false when the event falls within
    /// the window and must be suppressed (terminal events are the caller's
    /// responsibility to bypass this method for).
    ///
    /// First event per session is always admitted. The check-and-update is a
    /// CAS loop, safe across concurrent callers.
    /// </summary>
    public bool TryAdmit(ulong shadowSessionId, long nowMs)
    {
        // Fractional milliseconds are dropped, so a 1.5 ms window acts as 1 ms.
        var w = (long)Window.TotalMilliseconds;
        while (true)
        {
            if (!lastAdmittedMs.TryGetValue(shadowSessionId, out var last))
            {
                if (lastAdmittedMs.TryAdd(shadowSessionId, nowMs))
                    return true;
                // Another caller added this id first; loop to re-read its stored value.
                continue;
            }

            // The window runs from the last admitted event, so suppressed events never extend it;
            // a nowMs earlier than the stored value is also suppressed.
            if (nowMs - last < w) return false;
            // This fails if another caller replaced the value since it was read, so retry against
            // the new value.
            if (lastAdmittedMs.TryUpdate(shadowSessionId, nowMs, last)) return true;
        }
    }

    /// <summary>
    /// Drops the per-session record — call from terminal cleanup so a
    /// reused shadow session id does not inherit stale suppression state.
    /// </summary>
    public void Forget(ulong shadowSessionId)
    {
        lastAdmittedMs.TryRemove(shadowSessionId, out _);
    }
}
