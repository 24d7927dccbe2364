/*
 * Splits one access unit into fixed-length data shards, each a slice of the caller's buffer, and,
 * when FEC is enabled, appends one XOR parity shard per block of FecBlockData consecutive data
 * shards. Every packet repeats the full frame metadata, so a receiver can check each one alone and
 * rebuild one lost data shard per block.
 */
namespace Melmera.Shadowing;

/// <summary>Splits encoded access units into per-packet FEC-protected video datagram shards.</summary>
public sealed class VideoStreamPacketizer
{
    public static readonly int MaxShardLen = 61408;

    public VideoStreamPacketizer(ShadowVideoCodec codec, int shardLen, int fecBlockData = 0)
    {
        if (shardLen <= 0 || shardLen > MaxShardLen)
            throw new ArgumentOutOfRangeException(nameof(shardLen), shardLen,
                $"shard length must be in 1..{MaxShardLen}");
        // Zero is allowed and means no parity shards are produced.
        if (fecBlockData < 0)
            throw new ArgumentOutOfRangeException(nameof(fecBlockData), fecBlockData, "FEC block size cannot be negative");

        Codec = codec;
        ShardLen = shardLen;
        FecBlockData = fecBlockData;
    }

    public ShadowVideoCodec Codec { get; }
    public int ShardLen { get; }
    public int FecBlockData { get; }

    /// <summary>
    /// Build the shards for one access unit. Each data shard and each XOR parity shard is
    /// self-contained and independently decodable by a Shadow-relay subscriber.
    /// </summary>
    public IReadOnlyList<VideoPacket> Packetize(
        uint frameId, ulong timestampUs, ReadOnlyMemory<byte> accessUnit, bool isKeyframe)
    {
        var L = accessUnit.Length;
        if (L == 0) return Array.Empty<VideoPacket>();

        // Ceiling division: for L = 10000 and ShardLen = 4000, n = 3, and the last shard carries
        // 2000 bytes.
        var n = (L + ShardLen - 1) / ShardLen;
        // A zero block size in the header tells the receiver that this unit has no parity.
        var blk = FecBlockData > 0 ? (ushort)FecBlockData : (ushort)0;
        var packets = new List<VideoPacket>(n + (FecBlockData > 0 ? (n + FecBlockData - 1) / FecBlockData : 0));

        for (var i = 0; i < n; i++)
        {
            var off = i * ShardLen;
            // Only the last shard can be shorter, and its payload is not padded.
            var len = Math.Min(ShardLen, L - off);
            packets.Add(new VideoPacket(frameId, timestampUs, isKeyframe, false, Codec,
                (ushort)i, (ushort)n, blk, (uint)ShardLen, (uint)L, accessUnit.Slice(off, len)));
        }

        if (FecBlockData > 0)
        {
            var blocks = (n + FecBlockData - 1) / FecBlockData;
            for (var b = 0; b < blocks; b++)
            {
                var first = b * FecBlockData;
                var count = Math.Min(first + FecBlockData, n) - first;
                // Parity is always ShardLen long, so a short last shard acts as if zero-padded.
                var parity = new byte[ShardLen];
                for (var g = first; g < first + count; g++)
                {
                    var off = g * ShardLen;
                    var len = Math.Min(ShardLen, L - off);
                    var src = accessUnit.Span.Slice(off, len);
                    for (var j = 0; j < len; j++) parity[j] ^= src[j];
                }
                // Parity indices continue after the data indices, so block b uses index n + b.
                packets.Add(new VideoPacket(frameId, timestampUs, isKeyframe, true, Codec,
                    (ushort)(n + b), (ushort)n, blk, (uint)ShardLen, (uint)L, parity));
            }
        }

        return packets;
    }
}
