namespace Melmera.Shadowing;

/// <summary>One key that is down right now. The scan code and flags are carried, not just the
/// virtual key, so that the release reconstructs the SAME InputKey kind the host injected on
/// press — a key pressed through the scan code path must be released through it, or the host
/// would VK-inject an up for a key it never sent a down for.</summary>
public readonly record struct PressedKey(ushort VirtualKey, ushort ScanCode, ushort Flags)
{
    /// <summary>
    /// The release reuses the press's scan code and flags so that it goes through the same
    /// injection path.
    /// </summary>
    public InputKey Release(uint sequence)
    {
        return new InputKey(sequence, false, VirtualKey, ScanCode, Flags);
    }
}

/// <summary>
/// What is down right now on the host, so a disconnect or an off toggle can release it. Without
/// this the host keeps believing a key is held until the user presses and releases it again.
/// </summary>
public sealed class PressedKeyTracker
{
    private readonly List<PressedKey> keys = new();
    private readonly List<byte> buttons = new();

    public int PressedKeyCount => keys.Count;

    public int PressedButtonCount => buttons.Count;

    /// <summary>
    /// Returns whether the held state changed: a repeated down is not tracked twice, and an up for
    /// a key that was never tracked as down changes nothing.
    /// </summary>
    public bool OnKey(ushort virtualKey, bool down)
    {
        // This overload records scan code 0 and no flags, so the key is later released VK-only.
        return OnKey(virtualKey, down, scanCode: 0, flags: 0);
    }

    /// <summary>scanCode and flags are carried so a held key can be reconstructed faithfully on
    /// release through the same injection path it was pressed with.</summary>
    public bool OnKey(ushort virtualKey, bool down, ushort scanCode, ushort flags)
    {
        // Keys are matched by virtual key only. A second down with the same VK keeps the first
        // entry's scan code and flags.
        var index = IndexOf(virtualKey);

        if (down)
        {
            if (index >= 0)
            {
                // Auto-repeat downs land here and report no change.
                return false;
            }

            keys.Add(new PressedKey(virtualKey, scanCode, flags));
            return true;
        }

        if (index < 0)
        {
            return false;
        }

        keys.RemoveAt(index);
        return true;
    }

    public bool OnMouseButton(byte button, bool down)
    {
        if (down)
        {
            // A repeated button down is not tracked twice.
            if (buttons.Contains(button))
            {
                return false;
            }

            buttons.Add(button);
            return true;
        }

        // Remove returns false for a button that was not held, matching the key rule.
        return buttons.Remove(button);
    }

    public bool IsKeyDown(ushort virtualKey)
    {
        return IndexOf(virtualKey) >= 0;
    }

    /// <summary>Keys that are still down, reversed so a modifier goes up after the key it was
    /// holding.</summary>
    public IReadOnlyList<PressedKey> DrainKeys()
    {
        if (keys.Count == 0)
        {
            return Array.Empty<PressedKey>();
        }

        var drained = new PressedKey[keys.Count];
        for (var index = 0; index < drained.Length; index++)
        {
            // Keys come out in reverse press order. For example, Ctrl then C drains as C, then
            // Ctrl.
            drained[index] = keys[keys.Count - 1 - index];
        }

        keys.Clear();
        return drained;
    }

    public IReadOnlyList<byte> DrainButtons()
    {
        if (buttons.Count == 0)
        {
            return Array.Empty<byte>();
        }

        // Buttons drain in press order, not reversed.
        var drained = buttons.ToArray();
        buttons.Clear();
        return drained;
    }

    /// <summary>Forgets held state without emitting releases, for when the host session that held
    /// these keys is already gone.</summary>
    public void Clear()
    {
        keys.Clear();
        buttons.Clear();
    }

    private int IndexOf(ushort virtualKey)
    {
        for (var index = 0; index < keys.Count; index++)
        {
            if (keys[index].VirtualKey == virtualKey)
            {
                return index;
            }
        }

        return -1;
    }
}
