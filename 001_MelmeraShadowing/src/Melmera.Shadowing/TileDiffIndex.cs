namespace Melmera.Shadowing;

/// <summary>
/// Tracks which content hash each tile of the viewer canvas currently holds, so steady-state
/// frames can carry only the changed tiles. Keyframes bypass the decision, and a canvas
/// resize restarts from a known-empty state.
/// </summary>
public sealed class TileDiffIndex
{
    private ulong[] delivered = [];
    private bool[] known = [];

    /// <summary>Tiles tracked in the current canvas grid.</summary>
    public int TileCount => delivered.Length;

    /// <summary>
    /// Restarts tracking for a grid of <paramref name="tileCount"/> unknown tiles, which forces
    /// the next frame to be full.
    /// </summary>
    public void Reset(int tileCount)
    {
        // Zero tiles is allowed and leaves nothing tracked; a negative count throws.
        ArgumentOutOfRangeException.ThrowIfNegative(tileCount);
        delivered = new ulong[tileCount];
        known = new bool[tileCount];
    }

    /// <summary>
    /// Whether tile <paramref name="index"/> must travel this frame. Keyframes always send;
    /// otherwise a tile travels only when its capture hash differs from the last delivered
    /// one, or has never been delivered.
    /// </summary>
    public bool NeedsSend(int index, ulong hash, bool keyframe)
    {
        // The index must be below TileCount, or the array access throws IndexOutOfRangeException.
        return keyframe || !known[index] || delivered[index] != hash;
    }

    /// <summary>
    /// Records that tile <paramref name="index"/> now shows <paramref name="hash"/> on the
    /// viewer.
    /// </summary>
    public void MarkSent(int index, ulong hash)
    {
        // Call this only once the tile is on the viewer; marking it earlier would suppress a later
        // send of the same hash.
        delivered[index] = hash;
        known[index] = true;
    }
}
