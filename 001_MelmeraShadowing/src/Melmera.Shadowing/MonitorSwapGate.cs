namespace Melmera.Shadowing;

/// <summary>
/// Bounds a remote monitor change to one attempt per 1000 ms, so a held hotkey or a hotkey race
/// cannot chain change/restore/change.
///
/// The rule is: if a change was attempted less than one second ago, the requested target stays
/// pending and the applied selection does not move. The pending target is then taken after the
/// interval, from the caller's polling rather than recursively from Complete, so a retriable
/// failure cannot turn into a tight retry loop either.
///
/// Extracted as a pure state machine so the gate is exercised without a host display adapter.
///
/// Time is a long of milliseconds rather than a TimeSpan: one second of elapsed time is the only
/// resolution the rule cares about.
/// </summary>
public sealed class MonitorSwapGate
{
    public const int MinIntervalMs = 1000;

    private readonly object sync = new();

    private int current;
    /// <summary>
    /// Starting at half of MinValue lets the first TryTake pass without overflow; nowMs -
    /// long.MinValue would wrap negative for positive nowMs.
    /// </summary>
    private long lastAttemptMs = long.MinValue / 2;
    private int? pending;
    private int? inFlight;

    public MonitorSwapGate(int initialSelection = 0)
    {
        current = initialSelection;
    }

    /// <summary>The selection the host is known to be applying. Changes only on a confirmed switch.</summary>
    public int Current { get { lock (sync) return current; } }

    /// <summary>
    /// Starts a switch now if one is wanted and the interval since the last attempt has elapsed.
    /// The returned monitor is what the caller should apply; the applied selection only moves when
    /// <see cref="Complete"/> is then called with success.
    /// </summary>
    public bool TryTake(long nowMs, out int monitor)
    {
        lock (sync)
        {
            monitor = 0;

            // The interval counts from the last attempt, successful or not. For example, an
            // attempt at 5000 blocks the next until 6000.
            if (pending is not int target || nowMs - lastAttemptMs < MinIntervalMs)
            {
                return false;
            }

            pending = null;
            // Taking the request clears it. A failed switch is not re-queued here; the selection
            // only stays unchanged.
            inFlight = target;
            lastAttemptMs = nowMs;
            monitor = target;
            return true;
        }
    }

    /// <summary>Reports the outcome of the switch commanded from the matching <see cref="TryTake"/>.</summary>
    public void Complete(int monitor, bool success)
    {
        lock (sync)
        {
            if (success)
            {
                // On failure, current keeps the previous selection.
                current = monitor;
            }

            inFlight = null;

            // A pending request for the selection that is now current is already satisfied.
            if (pending == current)
            {
                pending = null;
            }
        }
    }

    /// <summary>
    /// Adopts a monitor the host confirmed by other means. Not a new attempt, and not counted
    /// against the interval.
    /// </summary>
    public void ForceCurrent(int monitor)
    {
        lock (sync)
        {
            // ForceCurrent leaves lastAttemptMs untouched, so it neither delays nor enables the
            // next attempt.
            current = monitor;
            inFlight = null;

            if (pending == monitor)
            {
                pending = null;
            }
        }
    }
}
