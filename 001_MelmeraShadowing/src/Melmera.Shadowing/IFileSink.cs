namespace Melmera.Shadowing;

/// <summary>
/// Temp-file sink for one inbound session transfer. Chunks are written at their offsets,
/// so they need not arrive in order.
/// </summary>
public interface IFileSink
{
    /// <summary>Writes <paramref name="data"/> at <paramref name="offset"/>.</summary>
    void Write(long offset, ReadOnlySpan<byte> data);

    /// <summary>Returns the SHA-256 of the file's bytes.</summary>
    byte[] ComputeSha256();

    /// <summary>Moves the temp file into place once the receiver has accepted and verified it.</summary>
    void Complete();

    /// <summary>Removes the temp file for any transfer that is not completing.</summary>
    void Abort();
}
