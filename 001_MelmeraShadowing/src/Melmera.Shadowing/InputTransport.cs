namespace Melmera.Shadowing;

/// <summary>One access unit, engine-agnostic, moved in-process.</summary>
public readonly record struct EncodedAccessUnit(
    byte[] Data,
    ulong TimestampUs,
    bool IsKeyframe,
    bool CarriesParameterSets);

/// <summary>How the host injects one key. A non-zero scan code drives the host's
/// layout-independent path; without it the host falls back to VK-only injection. An extended
/// key is captured as <c>scan_code = 0</c> with the Extended flag (bit 0) rather than a
/// fabricated <c>0xE0xx</c> code.</summary>
public readonly record struct KeyInjectionPlan(bool UseScanCode, bool Extended, bool KeyUp)
{
    public static KeyInjectionPlan From(InputKey key)
    {
        // Only a non-zero scan code selects the scan path. Extended keys built by ForCapturedKey
        // have scan code 0, so they go VK-only with the Extended flag set.
        return new KeyInjectionPlan(key.ScanCode != 0, (key.Flags & InputKeyFlags.Extended) != 0, !key.Down);
    }

    public static InputKey ForCapturedKey(uint sequence, bool down, ushort virtualKey, ushort scanCode, bool extended)
    {
        if (!extended)
        {
            return new InputKey(sequence, down, virtualKey, scanCode, 0);
        }

        // The captured scan code is discarded; only the flag marks the key as extended.
        return new InputKey(sequence, down, virtualKey, 0, InputKeyFlags.Extended);
    }
}

// ---------- lock-key parity ----------

/// <summary>
/// Works out which of the Caps/Num/Scroll toggle keys must be pressed so the host's actual lock
/// state converges on the wanted one.
/// </summary>
public static class LockKeyPlan
{
    public const ushort VkCapital = 0x14;
    public const ushort VkNumLock = 0x90;
    public const ushort VkScroll = 0x91;

    public const int CapsBit = 1 << 0;
    public const int NumBit = 1 << 1;
    public const int ScrollBit = 1 << 2;

    /// <summary>Packs Caps=bit0, Num=bit1, Scroll=bit2 so the whole state is one comparable word
    /// instead of three bools — <see cref="Decide"/> only needs "do they differ".</summary>
    public static int ToMask(ShadowLockKeyState wanted)
    {
        return (wanted.Caps ? CapsBit : 0) | (wanted.Num ? NumBit : 0) | (wanted.Scroll ? ScrollBit : 0);
    }

    /// <summary>Ordered list of VKs whose lock toggle key needs to be pressed, one toggle
    /// each, for the state to converge. Empty when no lock key needs changing.</summary>
    public static IReadOnlyList<ushort> Decide(int actualMask, int wantedMask)
    {
        // Bits outside the three lock bits are masked off so they never cause a press. For
        // example, actual 0b011 and wanted 0b001 give 0b010, so only Num Lock is pressed.
        var diff = (actualMask ^ wantedMask) & (CapsBit | NumBit | ScrollBit);
        if (diff == 0)
        {
            return Array.Empty<ushort>();
        }

        // Order is always Caps, Num, Scroll. Each key appears at most once, because one press
        // flips its state.
        var presses = new List<ushort>(3);
        if ((diff & CapsBit) != 0) presses.Add(VkCapital);
        if ((diff & NumBit) != 0) presses.Add(VkNumLock);
        if ((diff & ScrollBit) != 0) presses.Add(VkScroll);

        return presses;
    }
}
