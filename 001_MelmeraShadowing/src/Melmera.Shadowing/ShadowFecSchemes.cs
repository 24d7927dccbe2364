namespace Melmera.Shadowing;

/// <summary>
/// Parity schemes a host may emit.
/// </summary>
public static class ShadowFecSchemes
{
    /// <summary>No FEC.</summary>
    public const string None = "none";

    /// <summary>XOR parity over byte shards.</summary>
    public const string Xor = "xor";
}
