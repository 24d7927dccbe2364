namespace Melmera.Shadowing;

/// <summary>
/// Per-session video encoder that drives capture→encode and produces access units.
/// </summary>
public interface ISessionCaptureEncoder : IDisposable
{
    /// <summary>
    /// The codec this encoder produces.
    /// </summary>
    string Codec { get; }

    /// <summary>
    /// Width, height and frame rate describe this encoder's current output.
    /// </summary>
    int Width { get; }

    int Height { get; }

    /// <summary>
    /// ShadowVideoStreamHost passes this value back unchanged to Reconfigure when applying stats,
    /// so stats alone never change the frame rate.
    /// </summary>
    int Fps { get; }

    /// <summary>Capture state as observed by this encoder instance.</summary>
    ShadowPermissionState Permission { get; }

    /// <summary>
    /// Produces the next access unit, or <c>null</c> when there is nothing to send.
    /// </summary>
    EncodedAccessUnit? TryGetNextFrame(bool forceIdr, CancellationToken cancellationToken);

    /// <summary>
    /// Applies a new target (from <see cref="ShadowBitrateController"/>).
    /// <paramref name="maxFrameBytes"/> is advisory for encoders
    /// that rate-control per frame; 0 = no per-frame cap.
    /// </summary>
    void Reconfigure(int bitrateKbps, int fps, int maxFrameBytes);
}
