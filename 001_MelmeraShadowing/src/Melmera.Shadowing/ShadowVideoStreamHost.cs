namespace Melmera.Shadowing;

/// <summary>
/// Video branch driver: pulls access units from an
/// <see cref="ISessionCaptureEncoder"/>, applies IDR requests, packetizes
/// with FEC, and lets stats feedback reconfigure the encoder mid-stream.
/// Transport-agnostic: callers send the returned packets themselves.
/// </summary>
public sealed class ShadowVideoStreamHost
{
    private readonly ISessionCaptureEncoder encoder;
    private readonly VideoStreamPacketizer packetizer;
    private readonly ShadowBitrateController bitrate;
    private uint nextFrameId;
    private long bytesSent;
    /// <summary>
    /// Starts at 1, so the first produced frame is forced to be an IDR; 1 means requested and 0
    /// means not requested.
    /// </summary>
    private int idrRequested = 1;

    public ShadowVideoStreamHost(
        ISessionCaptureEncoder encoder,
        ShadowStreamConfig config,
        ShadowBitrateController? bitrateController = null,
        int shardLen = ShadowStreamProtocol.DefaultShardLenBytes)
    {
        this.encoder = encoder ?? throw new ArgumentNullException(nameof(encoder));
        // The negotiated codec string is converted to its wire byte once, at construction.
        var codec = ShadowStreamCodecs.ToCodecByte(config.Codec);
        packetizer = new VideoStreamPacketizer(codec, shardLen, config.FecBlockData);
        // When no controller is supplied, the config bitrate is used if it is positive; otherwise
        // 4000 kbps is used.
        bitrate = bitrateController ?? new ShadowBitrateController(
            500,
            20000,
            config.BitrateKbps > 0 ? config.BitrateKbps : 4000,
            500,
            shardLen,
            ShadowBitrateController.ReorderShardBudget);
    }

    /// <summary>Total bytes emitted (approximate; for measurement tools).</summary>
    public long BytesSent => Interlocked.Read(ref bytesSent);

    public int TargetBitrateKbps => bitrate.TargetBitrateKbps;

    /// <summary>
    /// Produces the next frame's packets, or an empty set if the encoder
    /// had nothing (pacing miss or a backend-handled identical frame).
    /// Forced-IDR obligations are consumed only when a frame is actually
    /// produced.
    /// </summary>
    public IReadOnlyList<VideoPacket> NextFramePackets(CancellationToken cancellationToken)
    {
        // Only consume the IDR flag when there is a frame to carry it.
        var forceIdr = Interlocked.Exchange(ref idrRequested, 0) == 1;
        var unit = encoder.TryGetNextFrame(forceIdr, cancellationToken);
        // A null unit and an empty payload both count as no frame.
        if (unit is not { } frame || frame.Data.Length == 0)
        {
            if (forceIdr)
            {
                // Restores the request consumed above, unless RequestIdr has already set it again;
                // either way, the next produced frame is intra.
                Interlocked.CompareExchange(ref idrRequested, 1, 0);
            }
            return Array.Empty<VideoPacket>();
        }

        // Frame ids advance only when a frame is produced, so skipped polls leave no gaps; the
        // uint wraps to 0 after its maximum.
        var frameId = nextFrameId++;
        var packets = packetizer.Packetize(frameId, frame.TimestampUs, new ReadOnlyMemory<byte>(frame.Data), frame.IsKeyframe);
        long total = 0;
        foreach (var p in packets)
        {
            // Counts header plus payload for each packet; for example, 3 packets of 1000 bytes add
            // 3 × (HeaderBytes + 1000).
            total += VideoPacket.HeaderBytes + p.Payload.Length;
        }
        Interlocked.Add(ref bytesSent, total);
        return packets;
    }

    public void RequestIdr() => Interlocked.Exchange(ref idrRequested, 1);

    /// <summary>
    /// Feeds viewer stats into the controller and reconfigures the encoder
    /// with the controller's current target.
    /// </summary>
    public void ApplyStats(ShadowStreamStats stats)
    {
        bitrate.Observe(stats);
        // The frame rate is kept as it is; only the bitrate and the per-frame cap come from the
        // controller.
        encoder.Reconfigure(bitrate.TargetBitrateKbps, encoder.Fps, bitrate.MaxFrameBytes);
    }
}
