namespace Melmera.Shadowing;

/// <summary>
/// Ownership of keys between the local keyboard and the remote side while a
/// session is engaged. A key held locally at engagement passes through until
/// it is released; a key pressed while engaged is forwarded and owned by the
/// remote side, and its release is forwarded with it.
/// </summary>
public sealed class HookKeyArbiter
{
    /// <summary>
    /// Resets both sets on every engagement. Keys already down are recorded as locally held, so
    /// their auto-repeats and eventual releases stay local instead of reaching the remote side.
    /// </summary>
    public void Engage(IEnumerable<ushort> physicallyDown)
    {
        lock (sync)
        {
            localHeld.Clear();
            remoteOwned.Clear();
            foreach (var key in physicallyDown)
            {
                localHeld.Add(key);
            }
        }
    }

    public HookKeyDecision Decide(ushort virtualKey, bool down) => Decide(virtualKey, 0, false, down);

    public HookKeyDecision Decide(ushort virtualKey, ushort scanCode, bool extended, bool down)
    {
        lock (sync)
        {
            var ours = IndexOfOwned(virtualKey);
            if (down)
            {
                // Checked before ownership: while a key is still held from before engagement, its
                // repeats pass through even though a fresh press would be forwarded.
                if (localHeld.Contains(virtualKey))
                {
                    return HookKeyDecision.PassThrough;
                }

                // An auto-repeat of an owned key is forwarded without a second entry, so each key
                // appears at most once in remoteOwned.
                if (ours < 0)
                {
                    // Record the press so the teardown can release it.
                    remoteOwned.Add(new(virtualKey, scanCode, extended ? InputKeyFlags.Extended : (ushort)0));
                }

                return HookKeyDecision.Forward;
            }

            if (ours >= 0)
            {
                remoteOwned.RemoveAt(ours);
                return HookKeyDecision.Forward;
            }

            // A release of a key the remote side does not own ends any local hold on it. A later
            // press of that key is then forwarded and owned.
            localHeld.Remove(virtualKey);
            return HookKeyDecision.PassThrough;
        }
    }

    /// <summary>Whether the remote side currently owns a key.</summary>
    public bool IsRemoteOwned(ushort virtualKey)
    {
        lock (sync)
        {
            return IndexOfOwned(virtualKey) >= 0;
        }
    }

    /// <summary>The keys the remote side owned, most recent first.</summary>
    public IReadOnlyList<PressedKey> Disengage()
    {
        lock (sync)
        {
            var releases = new PressedKey[remoteOwned.Count];
            for (var i = 0; i < releases.Length; i++)
            {
                // Reverse press order. For example, Ctrl then C pressed yields releases C, then
                // Ctrl.
                releases[i] = remoteOwned[remoteOwned.Count - 1 - i];
            }

            remoteOwned.Clear();
            localHeld.Clear();
            return releases;
        }
    }

    private int IndexOfOwned(ushort virtualKey)
    {
        for (var i = 0; i < remoteOwned.Count; i++)
        {
            if (remoteOwned[i].VirtualKey == virtualKey) return i;
        }

        return -1;
    }

    private readonly object sync = new();
    private readonly HashSet<ushort> localHeld = [];
    /// <summary>
    /// Kept as a list rather than a set because Disengage needs press order.
    /// </summary>
    private readonly List<PressedKey> remoteOwned = [];
}
