/*
 * Unit tests for the shadowing building blocks, each run without a network. Video frames are split
 * into packets with parity and rebuilt despite a dropped fragment. Files pass through an outbox
 * and a receiver driven by a simulated clock. ADPCM audio and clipboard chunks make a round trip,
 * and reliable input is retransmitted but injected only once. The tests also cover stream
 * negotiation, bitrate control and the in-band message codec.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Melmera.Shadowing;
using Xunit;

namespace Melmera.Tests;

public class ShadowingTests
{
    [Fact]
    public void VideoFrameSurvivesALostPacketThroughParity()
    {
        // A random 100,000-byte access unit spans several 16 KiB fragments, so losing one has to
        // be repaired rather than skipped.
        var frame = RandomNumberGenerator.GetBytes(100_000);
        var packets = new VideoStreamPacketizer(ShadowVideoCodec.H264, 16 * 1024, fecBlockData: 4).Packetize(7, 1234, frame, isKeyframe: true);
        var assembler = new VideoStreamAssembler();
        var completed = new List<CompletedVideoFrame>();
        // Only data fragment 1 is dropped and every parity packet is kept; each packet also goes
        // through Encode and TryDecode, as on the wire.
        foreach (var packet in packets.Where(p => !(p.FragmentIndex == 1 && !p.IsParity)))
        {
            var wire = packet.Encode();
            Assert.True(VideoPacket.TryDecode(wire, out var decoded));
            completed.AddRange(assembler.Offer(decoded).Completed);
        }

        // Exactly one frame completes, byte-identical to the input, and exactly one fragment is
        // counted as recovered.
        var done = Assert.Single(completed);
        Assert.Equal(frame, done.AccessUnit);
        Assert.Equal(1, assembler.FragmentsRecovered);
    }

    /// <summary>
    /// An in-memory file sink that lets the test inspect what the receiver wrote and whether it
    /// completed.
    /// </summary>
    private sealed class MemorySink : IFileSink
    {
        public readonly MemoryStream Data = new();
        public bool Completed;

        public void Write(long offset, ReadOnlySpan<byte> data)
        {
            // Seeking to the given offset puts each chunk at its place in the file, whatever order
            // the chunks arrive in.
            Data.Position = offset;
            Data.Write(data);
        }

        public byte[] ComputeSha256() => SHA256.HashData(Data.ToArray());

        public void Complete() => Completed = true;

        public void Abort()
        {
        }
    }

    [Fact]
    public void FileTravelsFromOutboxToReceiverUnderASanitizedName()
    {
        var content = RandomNumberGenerator.GetBytes(100_000);
        var sinks = new Dictionary<string, MemorySink>();
        // The factory stores each sink under the name the receiver passes in, which is how the
        // sanitized name is checked later.
        var receiver = new FileTransferReceiver((name, _) => sinks[name] = new MemorySink());
        var outbox = new BulkTransferOutbox();
        var id = outbox.Offer("../../etc/re:port.bin", content.Length, new MemoryStream(content), 0);

        // A simulated clock advances 10 ms per step, giving at most 1000 pumps before 10,000 ms,
        // and stops as soon as the outbox is idle.
        for (long now = 0; now < 10_000 && !outbox.IsIdle; now += 10)
        {
            foreach (var message in outbox.Pump(now))
            {
                if (message.Type == ShadowMessageType.FileOffer)
                {
                    // The receiver's answer to the offer goes straight back to the outbox.
                    var offer = JsonSerializer.Deserialize(message.Body, ShadowJsonContext.Default.ShadowFileOffer)!;
                    outbox.OnStatus(receiver.OnOffer(offer, now), now);
                    continue;
                }

                Assert.True(FileChunk.TryDecode(message.Body, out var chunk));
                var outcome = receiver.OnChunk(chunk, now);
                // A chunk is acknowledged only when the receiver's outcome asks for it.
                if (outcome.Ack)
                {
                    outbox.OnAck(chunk.Sequence, now);
                }

                // A finish outcome carries work that is run here; its result goes to OnFinished,
                // and any status it returns is passed to the outbox.
                if (outcome.Finish is { } finish && receiver.OnFinished(finish.TransferId, finish.Run(), now) is { } status)
                {
                    outbox.OnStatus(status, now);
                }
            }
        }

        Assert.Equal(FileTransferState.Complete, outbox.Transfers.Single(t => t.TransferId == id).State);
        var sink = Assert.Single(sinks);
        Assert.Equal("report.bin", sink.Key);
        Assert.True(sink.Value.Completed);
        Assert.Equal(content, sink.Value.Data.ToArray());
    }

    [Fact]
    public void ReceiverRefusesAChunkOutsideTheTransfer()
    {
        var receiver = new FileTransferReceiver((_, _) => new MemorySink());
        // The offer accepts a transfer of exactly 10 bytes.
        var status = receiver.OnOffer(new ShadowFileOffer { TransferId = 1, Name = "a.txt", Size = 10 }, 0);
        Assert.Equal("accepted", status.State);
        // An 11-byte chunk with a correct hash still exceeds the 10-byte transfer, so no ack is
        // given.
        var outcome = receiver.OnChunk(new FileChunk(1, 1, 0, 1, new byte[11], SHA256.HashData(new byte[11])), 0);
        Assert.False(outcome.Ack);
    }

    [Fact]
    public void AdpcmRoundTripStaysCloseToTheSignal()
    {
        // 960 samples of a sine with amplitude 8000 and a period of 48 samples make 20 full
        // periods.
        var samples = Enumerable.Range(0, 960).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI / 48))).ToArray();
        var decoded = ImaAdpcmDecoder.DecodeFrame(new ImaAdpcmEncoder().EncodeFrame(samples))!;
        Assert.Equal(samples.Length, decoded.Length);
        // The first 48 samples, one period, are skipped before taking the largest absolute error,
        // which must stay under 800.
        var error = samples.Zip(decoded, (a, b) => Math.Abs(a - b)).Skip(48).Max();
        Assert.True(error < 800, $"max error {error}");
        // A malformed four-byte frame decodes to null instead of throwing.
        Assert.Null(ImaAdpcmDecoder.DecodeFrame(new byte[] { 0, 0, 99, 0 }));
    }

    [Fact]
    public void ClipboardPayloadIsChunkedAndRebuilt()
    {
        var text = Encoding.UTF8.GetBytes(new string('x', 70_000));
        // Ceiling division, so a remainder shorter than MaxPayloadBytes still gets its own last
        // chunk.
        var count = (ushort)((text.Length + ClipboardChunk.MaxPayloadBytes - 1) / ClipboardChunk.MaxPayloadBytes);
        var rebuilt = new MemoryStream();
        for (ushort i = 0; i < count; i++)
        {
            // Every chunk but the last is MaxPayloadBytes long; the last takes whatever remains of
            // the 70,000 bytes.
            var part = text.AsMemory(i * ClipboardChunk.MaxPayloadBytes, Math.Min(ClipboardChunk.MaxPayloadBytes, text.Length - i * ClipboardChunk.MaxPayloadBytes));
            var wire = new ClipboardChunk(ClipboardTransferLimits.SequenceBase + i, 5, i, count, ClipboardFormats.Utf8Text, part).Encode();
            Assert.True(ClipboardChunk.TryDecode(wire, out var chunk));
            rebuilt.Write(chunk.Payload.Span);
        }

        Assert.Equal(text, rebuilt.ToArray());
        // A buffer one byte shorter than the header is refused.
        Assert.False(ClipboardChunk.TryDecode(new byte[ClipboardChunk.HeaderBytes - 1], out _));
    }

    [Fact]
    public void ReliableInputIsResentAndInjectedOnce()
    {
        var sender = new ReliableInputSender();
        var receiver = new ReliableInputReceiver();
        // Both inputs are enqueued at time 0, so both become due for retransmission at the same
        // point.
        var first = sender.Enqueue(ShadowMessageType.InputKey, _ => [1], 0);
        var second = sender.Enqueue(ShadowMessageType.InputKey, _ => [2], 0);

        Assert.True(receiver.ShouldInject(first.Sequence));
        sender.OnAck(first.Sequence, 10);
        // The second input is lost; it comes back after the retransmit timeout.
        var due = sender.CollectDue(ReliableInputSender.MaxRetransmitMs);
        Assert.Equal(second.Sequence, Assert.Single(due).Sequence);
        Assert.True(receiver.ShouldInject(second.Sequence));
        // A repeated sequence is refused even for a retransmission, and so is the earlier first
        // sequence.
        Assert.False(receiver.ShouldInject(second.Sequence));
        Assert.False(receiver.ShouldInject(first.Sequence));
        sender.OnAck(second.Sequence, 500);
        // After both acks nothing is left in flight.
        Assert.Equal(0, sender.InFlightCount);

        // A key pressed while engaged is released at teardown with the scan code it was pressed with.
        var arbiter = new HookKeyArbiter();
        arbiter.Engage([]);
        Assert.Equal(HookKeyDecision.Forward, arbiter.Decide(0xA3, 0x1D, extended: true, down: true));
        // Disengage returns the key that is still down, with the values it was pressed with.
        Assert.Equal(new PressedKey(0xA3, 0x1D, 1), Assert.Single(arbiter.Disengage()));
    }

    [Fact]
    public void NegotiationPicksASharedCodecOrFallsBackToTiles()
    {
        var caps = new HostStreamCapabilities(["h264"], 1920, 1080, 30, 8000);
        var host = new HostStreamNegotiator();
        // The viewer lists av1 first, but the host supports only h264, and the desired 60 fps is
        // capped to the host's 30.
        var result = host.Negotiate(new ShadowStreamHello { Codecs = ["av1", "h264"], DesiredFps = 60 }, caps);
        Assert.Equal(ShadowStreamMode.Video, result.Mode);
        Assert.Equal("h264", result.Config.Codec);
        Assert.Equal(30, result.Config.Fps);

        var viewer = new ViewerStreamNegotiator();
        viewer.OnHelloSent(0);
        Assert.Equal(ShadowStreamMode.Video, viewer.OnConfig(result.Config).Mode);

        var declined = host.Negotiate(new ShadowStreamHello { Codecs = ["vp9"] }, caps);
        Assert.Equal(ShadowStreamMode.Tiles, declined.Mode);
        // With no shared codec the host falls back to tiles and no longer reports that it can emit
        // video.
        Assert.False(host.CanEmitVideo);

        // A decline is an answer: the hello is not reported as timed out afterwards.
        var declinedViewer = new ViewerStreamNegotiator(timeoutMs: 3000);
        declinedViewer.OnHelloSent(0);
        Assert.Equal(ShadowStreamMode.Tiles, declinedViewer.OnConfig(declined.Config).Mode);
        // The hello sent at 0 with a 3000 ms timeout is checked at 5000 and is still not timed
        // out, because a config came back.
        Assert.False(declinedViewer.IsHelloTimedOut(5000));
    }

    [Fact]
    public void BitrateFallsOnLossAndRecovers()
    {
        var controller = new ShadowBitrateController(startKbps: 4000);
        // 10 lost out of 100 fragments lowers the target from 4000 to 3000 kbps.
        controller.Observe(new ShadowStreamStats { FragmentsReceived = 90, FragmentsLost = 10 });
        Assert.Equal(3000, controller.TargetBitrateKbps);
        // A loss-free report raises it by 500 to 3500 rather than straight back to 4000.
        controller.Observe(new ShadowStreamStats { FragmentsReceived = 100 });
        Assert.Equal(3500, controller.TargetBitrateKbps);
    }

    [Fact]
    public void InBandCodecRoundTripsAndRefusesATruncatedFrame()
    {
        var wire = ShadowCodec.EncodeInBand(ShadowMessageType.Heartbeat, 42, 7, "{}"u8);
        Assert.True(ShadowCodec.TryDecodeInBand(wire, out var message));
        Assert.Equal((ShadowMessageType.Heartbeat, 42UL, 7U), (message.Type, message.SessionId, message.Sequence));
        Assert.Equal("{}"u8.ToArray(), message.Body.ToArray());
        // Dropping the last byte of a valid frame makes decoding fail.
        Assert.False(ShadowCodec.TryDecodeInBand(wire.AsMemory(0, wire.Length - 1), out _));
    }
}
