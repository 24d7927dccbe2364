namespace Melmera.Shadowing;

/// <summary>
/// Low bits for <see cref="InputKey.Flags"/>.
/// </summary>
public static class InputKeyFlags
{
    /// <summary>
    /// Extended key bit.
    /// </summary>
    public const ushort Extended = 0x0001;
}
