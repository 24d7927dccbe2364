namespace Melmera.Shadowing;

/// <summary>A fully reassembled video access unit.</summary>
public readonly record struct CompletedVideoFrame(uint FrameId, ulong TimestampUs,
    bool IsKeyframe, ShadowVideoCodec Codec, byte[] AccessUnit);

public readonly struct VideoAssemblerOutput
{
    public IReadOnlyList<CompletedVideoFrame> Completed { get; init; }
    public bool NeedIdr { get; init; }

    public static readonly VideoAssemblerOutput Empty = new()
    {
        Completed = Array.Empty<CompletedVideoFrame>(),
        NeedIdr = false,
    };
}

/// <summary>
/// Reassembles video access units from protected shards delivered over an unreliable datagram
/// transport where shards may arrive lost, reordered or duplicated.
///
/// Playback timing is the caller's job. Presenting every unit the instant it completes would
/// inject exactly the network jitter into the decoder that this stream is meant to remove, so
/// completed units are released strictly in order, oldest first. A unit that is still missing
/// when the buffer fills is skipped, a keyframe is then requested, and decode resumes there.
/// </summary>
public sealed class VideoStreamAssembler
{
    public const int MaxFrameBytes = 16 * 1024 * 1024;

    private sealed class FrameBuffer
    {
        public uint FrameId;
        public ulong TimestampUs;
        public bool IsKeyframe;
        public ShadowVideoCodec Codec;
        public int N;            // data shards in this unit
        public int FecBlockData; // 0 = no FEC on this unit
        public int ShardLen;
        public int FrameLen;
        public byte[][] Data = [];
        public byte[][] Parity = [];
        public int DataPresent;
        public bool Complete;
    }

    private readonly int capacity;

    /// <summary>
    /// Iteration order here is plain numeric, so it is wrong once ids wrap past uint.MaxValue.
    /// First() does its own wraparound-aware scan for that reason.
    /// </summary>
    private readonly SortedDictionary<uint, FrameBuffer> frames = new();
    private bool hasEmitted;
    private uint lastEmitted;

    public VideoStreamAssembler(int capacity = 8)
    {
        // The floor of 2 keeps at least one unit behind the head before the buffer counts as full.
        this.capacity = Math.Max(2, capacity);
    }

    /// <summary>Fragments successfully received off the wire.</summary>
    public long FragmentsReceived { get; private set; }

    /// <summary>Fragments rebuilt from parity rather than received directly.</summary>
    public long FragmentsRecovered { get; private set; }

    /// <summary>Units skipped because they missed their playback slot.</summary>
    public long FramesDropped { get; private set; }

    public long FramesCompleted { get; private set; }

    /// <summary>Units currently buffered (complete and still being reassembled).</summary>
    public int QueueDepth => frames.Count;

    /// <summary>
    /// Offer one received shard. Returns zero or more access units ready for decode, oldest
    /// first, plus whether the stream is waiting on a keyframe.
    /// </summary>
    public VideoAssemblerOutput Offer(VideoPacket packet)
    {
        // Ids are compared by wraparound sequence rules. Skipped ids also advance lastEmitted, so
        // late shards for a dropped unit land here.
        if (hasEmitted && SeqLessOrEqual(packet.FrameId, lastEmitted))
            return VideoAssemblerOutput.Empty;   // straggler for a unit already played or skipped

        if (!ValidateMetadata(packet))
            return VideoAssemblerOutput.Empty;

        var buf = GetOrCreate(packet);
        // The first shard to arrive fixes the unit's geometry, and a later shard that disagrees is
        // discarded. Timestamp, keyframe flag and codec also come from that first shard only.
        if (buf.N != packet.DataFragmentCount || buf.ShardLen != packet.ShardLen ||
            buf.FrameLen != packet.FrameLen || buf.FecBlockData != packet.FecBlockData)
            return VideoAssemblerOutput.Empty;

        StoreShard(buf, packet);
        TryComplete(buf);
        return Drain();
    }

    /// <summary>Header fields must agree with the payload or FEC math is undefined.</summary>
    private static bool ValidateMetadata(VideoPacket p)
    {
        if (p.DataFragmentCount == 0 || p.ShardLen == 0 || p.FrameLen == 0) return false;
        if (p.FrameLen > MaxFrameBytes) return false;   // bound memory before allocating
        // Ceiling division done in ulong, so the sum cannot overflow. Example: FrameLen 10000 with
        // ShardLen 4096 gives 3 shards.
        var expect = ((ulong)p.FrameLen + p.ShardLen - 1) / p.ShardLen;
        if (expect != p.DataFragmentCount) return false;

        int expectedPayload;
        if (p.IsParity)
        {
            // N=5 with FecBlockData=2 gives 3 blocks, so parity indices are 5..7. With no FEC,
            // blocks is 0 and every parity shard is rejected.
            var blocks = p.FecBlockData > 0 ? (p.DataFragmentCount + p.FecBlockData - 1) / p.FecBlockData : 0;
            var ordinal = p.FragmentIndex - p.DataFragmentCount;
            if (ordinal < 0 || ordinal >= blocks) return false;
            expectedPayload = (int)p.ShardLen;
        }
        else
        {
            if (p.FragmentIndex >= p.DataFragmentCount) return false;
            var last = p.FragmentIndex == p.DataFragmentCount - 1;
            // The last shard carries the remainder, for example 10000 - 4096*2 = 1808 bytes.
            expectedPayload = last ? (int)(p.FrameLen - p.ShardLen * (p.DataFragmentCount - 1)) : (int)p.ShardLen;
        }
        return p.Payload.Length == expectedPayload;
    }

    private FrameBuffer GetOrCreate(VideoPacket p)
    {
        if (frames.TryGetValue(p.FrameId, out var existing)) return existing;

        var blocks = p.FecBlockData > 0 ? (p.DataFragmentCount + p.FecBlockData - 1) / p.FecBlockData : 0;
        var fb = new FrameBuffer
        {
            FrameId = p.FrameId,
            TimestampUs = p.TimestampUs,
            IsKeyframe = p.IsKeyframe,
            Codec = p.Codec,
            N = p.DataFragmentCount,
            FecBlockData = p.FecBlockData,
            ShardLen = (int)p.ShardLen,
            FrameLen = (int)p.FrameLen,
            Data = new byte[p.DataFragmentCount][],
            Parity = new byte[blocks][],
        };
        frames[p.FrameId] = fb;
        return fb;
    }

    private void StoreShard(FrameBuffer buf, VideoPacket p)
    {
        if (p.IsParity)
        {
            var b = p.FragmentIndex - buf.N;
            // Duplicates keep the first copy. Parity never counts toward DataPresent.
            buf.Parity[b] ??= p.Payload.ToArray();
            return;
        }

        var i = p.FragmentIndex;
        if (buf.Data[i] is null)
        {
            buf.Data[i] = p.Payload.ToArray();
            buf.DataPresent++;
            // Counts only new data shards, never duplicates or parity.
            FragmentsReceived++;
        }
    }

    /// <summary>Expected shard length for an index. Only the last shard is short.</summary>
    private int ShardLenAt(FrameBuffer buf, int index)
    {
        if (index != buf.N - 1) return buf.ShardLen;
        return buf.FrameLen - buf.ShardLen * (buf.N - 1);
    }

    private void TryComplete(FrameBuffer buf)
    {
        if (buf.Complete) return;
        if (buf.DataPresent == buf.N)
        {
            buf.Complete = true;
            return;
        }

        if (buf.FecBlockData <= 0) return;

        // Blocks cover disjoint ranges of data shards, so one pass applies every possible repair.
        // A repair in one block cannot enable another.
        for (var b = 0; b < buf.Parity.Length; b++)
        {
            var parity = buf.Parity[b];
            if (parity is null) continue;

            var first = b * buf.FecBlockData;
            var last = Math.Min(first + buf.FecBlockData, buf.N);

            var missing = -1;
            var multiple = false;
            for (var i = first; i < last; i++)
            {
                if (buf.Data[i] is not null) continue;
                if (missing >= 0) { multiple = true; break; }
                missing = i;
            }

            // XOR parity repairs exactly one loss per block. More than one is irreparable here.
            if (multiple || missing < 0) continue;

            var expectLen = ShardLenAt(buf, missing);
            var rebuilt = new byte[expectLen];
            // The clone keeps the stored parity intact. A short last shard XORs only its prefix,
            // matching the zero padding the packetizer used.
            var acc = (byte[])parity.Clone();
            for (var i = first; i < last; i++)
            {
                if (i == missing) continue;
                var d = buf.Data[i];
                if (d is null) continue;
                for (var j = 0; j < d.Length; j++) acc[j] ^= d[j];
            }
            // Parity is always ShardLen long, so the rebuilt shard is cut to its real length.
            Array.Copy(acc, rebuilt, expectLen);

            buf.Data[missing] = rebuilt;
            buf.DataPresent++;
            FragmentsRecovered++;
        }

        if (buf.DataPresent == buf.N) buf.Complete = true;
    }

    /// <summary>
    /// Release ready units in order. Units after a still-missing head wait, because presenting
    /// them earlier is what re-exposes decode to network jitter. Once the buffer is full the
    /// head is declared lost and the next complete unit is allowed out early, with a keyframe
    /// requested so the decoder can rejoin.
    /// </summary>
    private VideoAssemblerOutput Drain()
    {
        List<CompletedVideoFrame>? completed = null;
        var needIdr = false;
        var again = true;

        while (again)
        {
            again = false;
            if (frames.Count == 0) break;

            var head = First();
            // Count is compared with "greater than", so capacity+1 units are buffered before a
            // loss is forced.
            var full = frames.Count > capacity;

            // Before the first release, decode can only start on a keyframe. When full, a complete
            // non-keyframe head goes out anyway, with an IDR request.
            if (!hasEmitted)
            {
                if (head.Value.Complete && (head.Value.IsKeyframe || full))
                {
                    if (!head.Value.IsKeyframe) needIdr = true;
                    Emit(ref completed, head);
                    again = true;
                }
                else if (!head.Value.Complete && full)
                {
                    FramesDropped++;
                    needIdr = true;
                    frames.Remove(head.Key);
                    again = true;
                }
                continue;
            }

            var expected = unchecked(lastEmitted + 1);
            if (head.Key == expected)
            {
                if (head.Value.Complete)
                {
                    Emit(ref completed, head);
                    again = true;
                }
                else if (full)
                {
                    FramesDropped++;
                    needIdr = true;
                    // lastEmitted moves past the skipped id, so its later shards are rejected at
                    // entry.
                    lastEmitted = expected;
                    frames.Remove(head.Key);
                    again = true;
                }
            }
            else if (SeqGreater(head.Key, expected) && full)
            {
                needIdr = true;
                lastEmitted = unchecked(head.Key - 1);
                again = true;
            }
        }

        return new VideoAssemblerOutput
        {
            Completed = completed ?? (IReadOnlyList<CompletedVideoFrame>)Array.Empty<CompletedVideoFrame>(),
            NeedIdr = needIdr,
        };
    }

    private void Emit(ref List<CompletedVideoFrame>? completed, KeyValuePair<uint, FrameBuffer> head)
    {
        (completed ??= []).Add(Assemble(head.Value));
        FramesCompleted++;
        lastEmitted = head.Key;
        hasEmitted = true;
        frames.Remove(head.Key);
    }

    private CompletedVideoFrame Assemble(FrameBuffer buf)
    {
        var frame = new byte[buf.FrameLen];
        var offset = 0;
        for (var i = 0; i < buf.N; i++)
        {
            var shard = buf.Data[i];
            var len = ShardLenAt(buf, i);
            // Complete guarantees every data shard is present and at least len bytes long.
            Array.Copy(shard, 0, frame, offset, len);
            offset += len;
        }
        return new CompletedVideoFrame(buf.FrameId, buf.TimestampUs, buf.IsKeyframe, buf.Codec, frame);
    }

    /// <summary>
    /// This is a linear scan with sequence comparison rather than the dictionary's first key. After
    /// a wrap, id 0 is newer than 0xFFFFFFFF even though it sorts first.
    /// </summary>
    private KeyValuePair<uint, FrameBuffer> First()
    {
        var first = default(KeyValuePair<uint, FrameBuffer>);
        var set = false;
        foreach (var kv in frames)
        {
            if (!set || SeqGreater(first.Key, kv.Key)) { first = kv; set = true; }
        }
        if (!set) throw new InvalidOperationException("Drain called with no frames.");
        return first;
    }

    /// <summary>
    /// Signed difference, for example SeqGreater(0, 0xFFFFFFFF) is true because 0 - 0xFFFFFFFF
    /// wraps to 1. This is valid while live ids span less than 2^31.
    /// </summary>
    private static bool SeqLessOrEqual(uint a, uint b) => unchecked((int)(a - b)) <= 0;
    private static bool SeqGreater(uint a, uint b) => unchecked((int)(a - b)) > 0;
}
