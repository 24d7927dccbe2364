/*
 * Moves files between two peers in fixed-size chunks. BulkTransferOutbox queues outgoing files and
 * sends one at a time. The caller drives it by calling Pump with the current millisecond clock and
 * sending the returned messages, then feeding receiver replies back through OnAck and OnStatus.
 * FileTransferReceiver takes the matching offer through OnOffer and stores chunks through OnChunk
 * into an IFileSink. Once every chunk is present, it hands out a FileFinishJob; the caller runs
 * that job and reports its result through OnFinished. Verdicts are remembered by transfer id, so
 * repeated offers or chunks get the same answer.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Melmera.Shadowing;

/// <summary>
/// Sender for outgoing transfers. Transfers are queued and sent one at a time;
/// the pump hands back the exact messages to put on the wire.
/// </summary>
public sealed class BulkTransferOutbox
{
    /// <summary>
    /// Retransmit delay bounds: the delay doubles per attempt from the minimum and is capped at the
    /// maximum.
    /// </summary>
    public const int MinRetransmitMs = 250;
    public const int MaxRetransmitMs = 5000;
    /// <summary>
    /// A sending transfer fails with "timeout" if this long passes without an accepted status or a
    /// fresh acknowledgement.
    /// </summary>
    public const int NoAckDeadlineMs = 60000;

    /// <summary>
    /// Bounds for the adaptive window: halved on retransmission, grown by one per first-try
    /// acknowledgement.
    /// </summary>
    public const int MinWindow = 1;
    public const int MaxWindow = 8;

    /// <summary>The offer is repeated this often while waiting for the start/final status.</summary>
    public const int OfferRetryMs = 2000;

    /// <summary>No acceptance within this long → timeout.</summary>
    public const int OfferTimeoutMs = 30_000;

    /// <summary>
    /// The single transfer being offered or sent; others wait in queue until this one finishes and
    /// is cleared.
    /// </summary>
    private Transfer? active;

    /// <summary>Maximum data chunks in flight at once (adaptive, 1…8).</summary>
    public int Window => window;

    /// <summary>
    /// Raised on a new offer, on each newly acknowledged chunk, on acceptance and on every finish.
    /// </summary>
    public event Action<FileTransferReport>? Changed;

    /// <summary>
    /// Snapshot of every transfer ever offered, finished ones included, because entries are only
    /// added to all.
    /// </summary>
    public IReadOnlyList<FileTransferReport> Transfers => all.Select(Report).ToArray();

    /// <summary>
    /// Queued transfers count as work even when none is active yet.
    /// </summary>
    public bool IsIdle => active is null && queue.Count == 0;

    /// <summary>
    /// Returns the transfer id; nothing goes on the wire until Pump dequeues the transfer.
    /// </summary>
    public uint Offer(string name, long size, Stream content, long nowMs)
    {
        // Accepts 0 through 4294967296 bytes (2^32) inclusive, the same range the receiver accepts
        // before it rejects with "too_large".
        if (size is < 0 or > 4294967296L)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        // Chunks are read by absolute offset, both when first sent and when a resumed prefix is
        // hashed, so the stream must support Seek.
        if (!content.CanSeek)
        {
            throw new ArgumentException("file content must be seekable", nameof(content));
        }

        var id = nextTransferId++;
        // The counter wraps past uint.MaxValue to 0; skipping 0 keeps every id nonzero.
        if (nextTransferId == 0)
        {
            nextTransferId = 1;
        }

        var transfer = new Transfer
        {
            Id = id,
            Name = name,
            Size = size,
            Content = content,
            ChunkCount = FileTransferLimits.ChunkCountFor(size),
            LastProgressMs = nowMs,
        };
        all.Add(transfer);
        queue.Enqueue(transfer);
        Changed?.Invoke(Report(transfer));
        return id;
    }

    /// <summary>Retransmits due chunks, then sends new chunks that fit the window.</summary>
    public IReadOnlyList<OutboundFileMessage> Pump(long nowMs)
    {
        var output = new List<OutboundFileMessage>();
        // The offer clocks start when the transfer leaves the queue, not when Offer was called, so
        // time spent waiting behind another transfer does not count toward the timeout.
        if (active is null && queue.Count > 0)
        {
            active = queue.Dequeue();
            active.OfferFirstSentMs = nowMs;
            active.LastProgressMs = nowMs;
        }

        var t = active;
        if (t is null)
        {
            return output;
        }

        if (t.State == FileTransferState.Offered)
        {
            // The timeout only applies once an offer has actually been sent; OfferSentMs stays at
            // long.MinValue until then.
            if (nowMs - t.OfferFirstSentMs >= OfferTimeoutMs && t.OfferSentMs != long.MinValue)
            {
                Finish(t, FileTransferState.Failed, "timeout");
                return output;
            }

            // The first offer goes out immediately, then again every OfferRetryMs until an
            // accepted or final status moves the state on.
            if (t.OfferSentMs == long.MinValue || nowMs - t.OfferSentMs >= OfferRetryMs)
            {
                t.OfferSentMs = nowMs;
                output.Add(OfferMessage(t));
            }

            return output;
        }

        // Complete, Failed and Cancelled transfers are cleared from active by Finish, so this
        // mainly guards against an unexpected state.
        if (t.State != FileTransferState.Sending)
        {
            return output;
        }

        if (nowMs - t.LastProgressMs >= NoAckDeadlineMs)
        {
            Finish(t, FileTransferState.Failed, "timeout");
            return output;
        }

        // All data chunks are sent and acknowledged: keep repeating the
        // offer until the final status arrives.
        if (t.NextChunk == t.ChunkCount && t.InFlight.Count == 0)
        {
            // OfferSentMs still holds the time of the last pre-acceptance offer. If that was long
            // ago, the first repeat here goes out on the very next pump.
            if (nowMs - t.OfferSentMs >= OfferRetryMs)
            {
                t.OfferSentMs = nowMs;
                output.Add(OfferMessage(t));
            }

            return output;
        }

        var retransmitted = false;
        foreach (var flight in t.InFlight.Values)
        {
            // Example: Attempts 1 gives 250 ms, 2 gives 500, 3 gives 1000, 4 gives 2000, 5 gives
            // 4000, and 6 would give 8000 but is capped at 5000. Clamping the shift at 8 keeps 250
            // << n far from int overflow.
            var due = Math.Min(MaxRetransmitMs, MinRetransmitMs << Math.Min(flight.Attempts - 1, 8));
            if (nowMs - flight.LastSentMs >= due)
            {
                flight.Attempts++;
                flight.LastSentMs = nowMs;
                // The stored encoded body is resent byte for byte, so a retransmit keeps its
                // original sequence number and never rereads the stream.
                output.Add(new OutboundFileMessage(ShadowMessageType.FileData, flight.Body));
                retransmitted = true;
            }
        }

        if (retransmitted)
        {
            // One halving per pump no matter how many chunks were resent. Example: window 8
            // becomes 4; window 1 stays 1 because 1 / 2 is 0 and Max raises it back.
            window = Math.Max(MinWindow, window / 2);
        }

        // New chunks are only added while the in-flight count is below the window, so after a
        // halving nothing new is sent until acknowledgements drain the set.
        while (t.NextChunk < t.ChunkCount && t.InFlight.Count < window)
        {
            var index = t.NextChunk++;
            // ReadChunk appends this chunk to the running hash when it is next in order, so for
            // the last chunk the digest below already covers every byte.
            var payload = ReadChunk(t, index);
            ReadOnlyMemory<byte> digest = ReadOnlyMemory<byte>.Empty;
            if (index == t.ChunkCount - 1)
            {
                // The digest is computed once and then kept; GetHashAndReset would otherwise
                // return the hash of nothing on a second call.
                t.Digest ??= t.Hash.GetHashAndReset();
                digest = t.Digest;
            }

            // Each new chunk gets a fresh sequence number from a counter shared by all transfers;
            // acknowledgements refer to this number, not to the chunk index.
            var sequence = nextSequence++;
            var body = new FileChunk(sequence, t.Id, index, t.ChunkCount, payload, digest).Encode();
            t.InFlight[sequence] = new InFlight { Index = index, Body = body, Attempts = 1, LastSentMs = nowMs };
            output.Add(new OutboundFileMessage(ShadowMessageType.FileData, body));
        }

        return output;
    }

    public void OnAck(uint sequence, long nowMs)
    {
        var t = active;
        // Acknowledgements outside the file sequence space, or for sequences no longer in flight,
        // are ignored. A duplicate acknowledgement therefore does nothing because Remove fails the
        // second time.
        if (t is null || ShadowSequenceSpaces.SpaceOf(sequence) != ShadowSequenceSpace.File
                      || !t.InFlight.Remove(sequence, out var flight))
        {
            return;
        }

        t.LastProgressMs = nowMs;
        // A chunk that was retransmitted cannot tell which copy was acknowledged, so it leaves the
        // window unchanged.
        if (flight.Attempts == 1)
        {
            // Only a first-try acknowledgement raises the window — Karn/TCP.
            window = Math.Min(MaxWindow, window + 1);
        }

        // AckedIndexes keeps BytesAcked from counting an index twice, for example one already
        // counted as part of a resumed prefix.
        if (t.AckedIndexes.Add(flight.Index))
        {
            t.BytesAcked += FileTransferLimits.PayloadLengthFor(t.Size, flight.Index, t.ChunkCount);
            Changed?.Invoke(Report(t));
        }
    }

    public void OnStatus(ShadowFileTransferStatus status, long nowMs)
    {
        var t = active;
        if (t is null || status.TransferId != t.Id)
        {
            return;
        }

        // States not listed here are ignored, and the transfer keeps its current state.
        switch (status.State)
        {
            case "accepted":
                if (t.State == FileTransferState.Offered)
                {
                    t.State = FileTransferState.Sending;
                    t.LastProgressMs = nowMs;
                    // The receiver's NextChunk is clamped to ChunkCount so an oversized value
                    // cannot index past the file.
                    t.NextChunk = Math.Min(status.NextChunk, t.ChunkCount);
                    // A resumed transfer's prefix counts as acknowledged
                    // bytes, and its digest input must still be hashed.
                    for (uint i = 0; i < t.NextChunk; i++)
                    {
                        // HashThrough reads the prefix chunks in order, so the final digest still
                        // covers the whole file even though these chunks are never sent.
                        HashThrough(t, i);
                        t.AckedIndexes.Add(i);
                        t.BytesAcked += FileTransferLimits.PayloadLengthFor(t.Size, i, t.ChunkCount);
                    }

                    Changed?.Invoke(Report(t));
                    return;
                }

                // A repeated acceptance while already sending: just keep sending.
                t.LastProgressMs = nowMs;
                return;

            case "complete":
                // Forces the reported progress to the full size even if some acknowledgements were
                // lost.
                t.BytesAcked = t.Size;
                Finish(t, FileTransferState.Complete, null);
                return;

            case "rejected":
            case "failed":
                // A rejection or failure without a reason is reported as "io_error".
                Finish(t, FileTransferState.Failed, status.Reason ?? "io_error");
                return;

            case "cancelled":
                Finish(t, FileTransferState.Cancelled, status.Reason ?? "cancelled");
                return;
        }
    }

    public ShadowFileTransferStatus? Cancel(uint transferId)
    {
        var transfer = all.Find(x => x.Id == transferId);
        // Transfers already in a final state cannot be cancelled again, so the call returns null.
        if (transfer is null || transfer.State is FileTransferState.Complete
            or FileTransferState.Failed or FileTransferState.Cancelled)
        {
            return null;
        }

        // Captured before Finish, which clears active when it finishes the active transfer.
        var wasActive = ReferenceEquals(transfer, active);
        Finish(transfer, FileTransferState.Cancelled, "cancelled");
        if (!wasActive)
        {
            // Pull it out of the waiting queue.
            var rest = queue.Where(x => !ReferenceEquals(x, transfer)).ToList();
            queue.Clear();
            foreach (var item in rest)
            {
                queue.Enqueue(item);
            }

            return null;
        }

        // Only cancelling the active transfer yields a status for the caller to send, since only
        // that one has been offered to the receiver.
        return new ShadowFileTransferStatus { TransferId = transferId, State = "cancelled", Reason = "cancelled" };
    }

    public void FailAll(string reason)
    {
        foreach (var transfer in all)
        {
            // Queued transfers are still in the Offered state, so they are failed here too before
            // the queue is cleared.
            if (transfer.State is FileTransferState.Offered or FileTransferState.Sending)
            {
                Finish(transfer, FileTransferState.Failed, reason);
            }
        }

        queue.Clear();
        active = null;
    }

    private void Finish(Transfer t, FileTransferState state, string? reason)
    {
        t.State = state;
        t.Reason = reason;
        // Clearing InFlight and disposing the hash stops any further sending for this transfer;
        // Pump never touches it again once active is cleared.
        t.InFlight.Clear();
        t.Hash.Dispose();
        if (ReferenceEquals(t, active))
        {
            active = null;
        }

        Changed?.Invoke(Report(t));
    }

    private static OutboundFileMessage OfferMessage(Transfer t) =>
        new(ShadowMessageType.FileOffer,
            JsonSerializer.SerializeToUtf8Bytes(
                new ShadowFileOffer { TransferId = t.Id, Name = t.Name, Size = t.Size },
                ShadowJsonContext.Default.ShadowFileOffer));

    /// <summary>
    /// Reads the chunk at offset index × MaxPayloadBytes. ReadExactly throws if the stream ends
    /// before the payload length computed from Size.
    /// </summary>
    private static byte[] ReadChunk(Transfer t, uint index)
    {
        var bytes = new byte[FileTransferLimits.PayloadLengthFor(t.Size, index, t.ChunkCount)];
        t.Content.Seek((long)index * FileChunk.MaxPayloadBytes, SeekOrigin.Begin);
        t.Content.ReadExactly(bytes);
        // Hash exactly once, in order: a retransmitted chunk is read again
        // and must not be appended to the digest twice.
        if (index == t.HashedChunks)
        {
            t.Hash.AppendData(bytes);
            t.HashedChunks++;
        }

        return bytes;
    }

    /// <summary>Resume: the receiver already has this prefix — hash it without sending.</summary>
    private static void HashThrough(Transfer t, uint index)
    {
        // Only the next unhashed index is processed, so each prefix chunk is hashed once and in
        // order.
        if (index != t.HashedChunks)
        {
            return;
        }

        var bytes = new byte[FileTransferLimits.PayloadLengthFor(t.Size, index, t.ChunkCount)];
        t.Content.Seek((long)index * FileChunk.MaxPayloadBytes, SeekOrigin.Begin);
        t.Content.ReadExactly(bytes);
        t.Hash.AppendData(bytes);
        t.HashedChunks++;
    }

    private static FileTransferReport Report(Transfer t) =>
        new(t.Id, t.Name, t.Size, t.BytesAcked, t.State, t.Reason);

    private readonly Queue<Transfer> queue = new();
    private readonly List<Transfer> all = [];

    /// <summary>
    /// Per-transfer sender state. Content is read on demand, and Hash accumulates SHA-256 over the
    /// chunks in index order.
    /// </summary>
    private sealed class Transfer
    {
        public required uint Id;
        public required string Name;
        public required long Size;
        public required Stream Content;
        public required uint ChunkCount;
        public FileTransferState State = FileTransferState.Offered;
        public string? Reason;
        public uint NextChunk;
        public uint HashedChunks;
        public byte[]? Digest;
        public long BytesAcked;
        public long OfferFirstSentMs;
        public long LastProgressMs;
        public IncrementalHash Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        /// <summary>
        /// long.MinValue marks "offer never sent" for the retry and timeout checks in Pump.
        /// </summary>
        public long OfferSentMs = long.MinValue;
        /// <summary>
        /// Keyed by sequence number; each entry holds the encoded chunk body so it can be
        /// retransmitted exactly.
        /// </summary>
        public readonly SortedDictionary<uint, InFlight> InFlight = new();
        public readonly SortedSet<uint> AckedIndexes = new();
    }

    /// <summary>
    /// One unacknowledged chunk: its index, encoded body, send count and last send time.
    /// </summary>
    private sealed class InFlight
    {
        public uint Index;
        public byte[] Body = [];
        public int Attempts;
        public long LastSentMs;
    }

    private uint nextTransferId = 1;
    /// <summary>
    /// Sequence numbers start from this base and increase by one for each newly sent chunk.
    /// </summary>
    private uint nextSequence = 0xC0000000u;
    private int window = MinWindow;
}

/// <summary>The receiver refused the attempted sink on its operator's grounds.</summary>
public sealed class FileSinkRejectedException(string reason) : Exception(reason)
{
    /// <summary>
    /// The refusal text is sent back verbatim as the rejection reason.
    /// </summary>
    public string Reason => reason;
}

/// <summary>
/// Ack says whether to acknowledge the chunk, Status is a reply to send, and Finish is a
/// verification job to run when the last missing chunk arrived.
/// </summary>
public readonly record struct FileChunkOutcome(
    bool Ack, ShadowFileTransferStatus? Status, FileFinishJob? Finish = null);

/// <summary>Verifies a fully received file against the sender's digest, then completes it.</summary>
public sealed class FileFinishJob
{
    internal FileFinishJob(uint transferId, IFileSink sink, byte[]? expected)
    {
        TransferId = transferId;
        this.sink = sink;
        this.expected = expected;
    }

    public uint TransferId { get; }

    public Exception? Failure { get; private set; }

    /// <summary>
    /// Hashes the sink, compares the hash with the sender's digest, and only on a match commits the
    /// sink. Exceptions are captured in Failure and reported as IoError; a missing digest counts as
    /// a mismatch.
    /// </summary>
    public FileFinishResult Run()
    {
        byte[] actual;
        try
        {
            actual = sink.ComputeSha256();
        }
        catch (Exception hashing)
        {
            Failure = hashing;
            return FileFinishResult.IoError;
        }

        if (expected is null || !actual.AsSpan().SequenceEqual(expected))
        {
            return FileFinishResult.HashMismatch;
        }

        try
        {
            sink.Complete();
        }
        catch (Exception completing)
        {
            Failure = completing;
            return FileFinishResult.IoError;
        }

        return FileFinishResult.Complete;
    }

    private readonly IFileSink sink;
    private readonly byte[]? expected;
}

public readonly record struct FileReceiveProgress(uint TransferId, string Name, long Size, long BytesReceived);

/// <summary>
/// Reassembles incoming transfers. One transfer at a time; a newcomer
/// supersedes one still assembling, but a verifying one is never displaced.
/// </summary>
public sealed class FileTransferReceiver
{
    public const int IdleTimeoutMs = 60_000;

    /// <summary>Retained outcomes; beyond this count the oldest is evicted.</summary>
    public const int MaxRememberedTransfers = 256;

    /// <summary>
    /// openSink is called once per accepted offer with the sanitized name and the declared size. It
    /// may throw FileSinkRejectedException to refuse with a reason.
    /// </summary>
    public FileTransferReceiver(Func<string, long, IFileSink> openSink)
    {
        this.openSink = openSink;
    }

    /// <summary>
    /// Null when no transfer is assembling or verifying.
    /// </summary>
    public FileReceiveProgress? Progress => active is not null
        ? new FileReceiveProgress(active.Id, active.Name, active.Size, active.BytesReceived)
        : null;

    public ShadowFileTransferStatus OnOffer(ShadowFileOffer offer, long nowMs)
    {
        // This check comes before everything else, so even a re-offer of a superseded or rejected
        // id gets its recorded status.
        if (finished.TryGetValue(offer.TransferId, out var repeated))
        {
            // A retransmitted offer after its verdict: answer with the
            // recorded outcome, never with a second acceptance.
            return repeated;
        }

        var a = active;
        if (a is not null)
        {
            if (a.Id == offer.TransferId)
            {
                // The sender's re-offer for the transfer already underway.
                a.LastActivityMs = nowMs;
                // The acceptance reports the current complete prefix, which lets a reconnected
                // sender resume.
                return Accepted(a);
            }

            if (a.Verifying)
            {
                // Mid-hash: the file is no longer ours to delete.
                return new ShadowFileTransferStatus
                {
                    TransferId = offer.TransferId,
                    State = "rejected",
                    Reason = "session_cap",
                };
            }

            // The sender moved on without cancelling — superseded.
            var displaced = a;
            // The displaced sink is aborted and its id remembered as cancelled, so the old
            // sender's late chunks get a cancelled status.
            SafeAbort(displaced);
            active = null;
            Remember(new ShadowFileTransferStatus
            {
                TransferId = displaced.Id,
                State = "cancelled",
                BytesReceived = displaced.BytesReceived,
                Reason = "cancelled",
            });
        }

        if (offer.Size is < 0 or > 4294967296L)
        {
            return Reject(offer.TransferId, "too_large");
        }

        // The sanitized name, not the offered one, is what the sink receives and what Progress
        // reports.
        var name = FileNameSanitizer.Sanitize(offer.Name);
        IFileSink sink;
        try
        {
            sink = openSink(name, offer.Size);
        }
        catch (FileSinkRejectedException refusal)
        {
            return Reject(offer.TransferId, refusal.Reason);
        }
        catch (Exception opening)
        {
            // Kept in a single slot for TakeSinkFailure; a later failure overwrites an earlier one
            // that was not taken.
            lastSinkFailure = (offer.TransferId, opening);
            return Reject(offer.TransferId, "io_error");
        }

        var count = FileTransferLimits.ChunkCountFor(offer.Size);
        active = new Active
        {
            Id = offer.TransferId,
            Name = name,
            Size = offer.Size,
            ChunkCount = count,
            Sink = sink,
            Have = new bool[(int)count],
            LastActivityMs = nowMs,
        };
        return Accepted(active);
    }

    /// <summary>
    /// Returns the captured exception only for a matching id, and only once, because the slot is
    /// cleared on retrieval.
    /// </summary>
    public System.Exception? TakeSinkFailure(uint transferId)
    {
        if (lastSinkFailure is { } failure && failure.TransferId == transferId)
        {
            lastSinkFailure = null;
            return failure.Detail;
        }

        return null;
    }

    private (uint TransferId, System.Exception Detail)? lastSinkFailure;

    public FileChunkOutcome OnChunk(FileChunk chunk, long nowMs)
    {
        var a = active;
        if (a is null || a.Id != chunk.TransferId)
        {
            // Not the active transfer: answer with its outcome so the
            // sender stops retransmitting.
            return finished.TryGetValue(chunk.TransferId, out var known)
                ? new FileChunkOutcome(false, known)
                : new FileChunkOutcome(false, Remember(Failed(chunk.TransferId, "cancelled")));
        }

        // A chunk with a wrong count, an out-of-range index, or a payload length that does not
        // match its position is dropped with neither an acknowledgement nor a status.
        if (chunk.ChunkCount != a.ChunkCount || chunk.ChunkIndex >= a.ChunkCount
            || chunk.Payload.Length != FileTransferLimits.PayloadLengthFor(a.Size, chunk.ChunkIndex, a.ChunkCount))
        {
            return new FileChunkOutcome(false, null);
        }

        a.LastActivityMs = nowMs;
        if (chunk.IsLast)
        {
            // The digest is taken from the last chunk each time it arrives, including duplicates,
            // and is stored even before earlier chunks are present.
            a.Digest = chunk.Digest.ToArray();
        }

        // Have stops a duplicate chunk from being written or counted twice.
        if (!a.Have[(int)chunk.ChunkIndex])
        {
            try
            {
                // Payloads go to absolute offsets, so chunks may arrive in any order.
                a.Sink.Write((long)chunk.ChunkIndex * FileChunk.MaxPayloadBytes, chunk.Payload.Span);
            }
            catch (Exception failed)
            {
                lastSinkFailure = (a.Id, failed);
                return new FileChunkOutcome(false, Fail(a, "io_error"));
            }

            a.Have[(int)chunk.ChunkIndex] = true;
            a.HaveCount++;
            a.BytesReceived += chunk.Payload.Length;
        }

        // Acknowledge every stored chunk, including duplicates, so a lost
        // acknowledgement does not leave the sender retransmitting.
        if (a.HaveCount < a.ChunkCount || a.Verifying)
        {
            // A chunk that arrives during verification is still acknowledged but does not start a
            // second job.
            return new FileChunkOutcome(true, null);
        }

        // Set before the job is handed out, so OnOffer, Tick and Cancel leave the transfer alone
        // until OnFinished reports.
        a.Verifying = true;
        return new FileChunkOutcome(true, null, new FileFinishJob(a.Id, a.Sink, a.Digest));
    }

    public ShadowFileTransferStatus? OnFinished(uint transferId, FileFinishResult result, long nowMs)
    {
        var a = active;
        // A result for a transfer that is no longer active produces no status.
        if (a is null || a.Id != transferId)
        {
            // Stale: the transfer was already cancelled or timed out.
            return null;
        }

        a.LastActivityMs = nowMs;
        switch (result)
        {
            case FileFinishResult.Complete:
                // The sink was committed by the job, so nothing is aborted here.
                active = null;
                return Remember(new ShadowFileTransferStatus
                {
                    TransferId = a.Id,
                    State = "complete",
                    BytesReceived = a.Size,
                });

            case FileFinishResult.HashMismatch:
                return Fail(a, "hash_mismatch");

            default:
                return Fail(a, "io_error");
        }
    }

    /// <summary>Idle transfers abort after <see cref="IdleTimeoutMs"/>; verification is exempt.</summary>
    public ShadowFileTransferStatus? Tick(long nowMs)
    {
        var a = active;
        // No active transfer, a transfer being verified, and one with activity within the last 60
        // seconds all produce no status.
        if (a is null || a.Verifying || nowMs - a.LastActivityMs < IdleTimeoutMs)
        {
            return null;
        }

        return Fail(a, "timeout");
    }

    public ShadowFileTransferStatus? Cancel(uint transferId, string reason)
    {
        var a = active;
        // Once verification has started, cancellation is refused and returns null.
        if (a is null || a.Id != transferId || a.Verifying)
        {
            return null;
        }

        SafeAbort(a);
        active = null;
        return Remember(new ShadowFileTransferStatus
        {
            TransferId = a.Id,
            State = "cancelled",
            BytesReceived = a.BytesReceived,
            Reason = reason,
        });
    }

    /// <summary>Session end: abort without reporting; verification is not interrupted.</summary>
    public void AbortAll()
    {
        var a = active;
        if (a is null)
        {
            return;
        }

        active = null;
        // While verifying, the job still owns the sink, so it is not aborted. Clearing active
        // means the later OnFinished call finds nothing and is ignored.
        if (!a.Verifying)
        {
            SafeAbort(a);
        }
    }

    private ShadowFileTransferStatus Fail(Active a, string reason)
    {
        SafeAbort(a);
        active = null;
        return Remember(new ShadowFileTransferStatus
        {
            TransferId = a.Id,
            State = "failed",
            BytesReceived = a.BytesReceived,
            Reason = reason,
        });
    }

    /// <summary>
    /// Abort errors are swallowed so teardown always continues to clear active and record the
    /// outcome.
    /// </summary>
    private static void SafeAbort(Active a)
    {
        try
        {
            a.Sink.Abort();
        }
        catch (Exception)
        {
            // Already tearing down.
        }
    }

    private static ShadowFileTransferStatus Accepted(Active a)
    {
        // Declare the leading complete prefix so a sender can resume after a
        // reconnect; the explicit per-chunk acks keep the window flowing.
        uint next = 0;
        // Example: Have = [true, true, false, true] gives next = 2, because chunk 3 lies beyond
        // the first gap.
        while (next < a.ChunkCount && a.Have[(int)next])
        {
            next++;
        }

        return new ShadowFileTransferStatus
        {
            TransferId = a.Id,
            State = "accepted",
            BytesReceived = a.BytesReceived,
            NextChunk = next,
        };
    }

    private ShadowFileTransferStatus Reject(uint transferId, string reason) => Remember(new ShadowFileTransferStatus
    {
        TransferId = transferId, State = "rejected", Reason = reason,
    });

    /// <summary>
    /// Builds a status without remembering it; callers pass it through Remember when it should
    /// stick.
    /// </summary>
    private static ShadowFileTransferStatus Failed(uint transferId, string reason) => new()
    {
        TransferId = transferId, State = "failed", Reason = reason,
    };

    private ShadowFileTransferStatus Remember(ShadowFileTransferStatus status)
    {
        // The first status recorded for an id wins; later ones are returned but not stored.
        // Example: with 256 ids stored, adding a 257th evicts the oldest.
        if (finished.TryAdd(status.TransferId, status))
        {
            finishedOrder.Enqueue(status.TransferId);
            while (finishedOrder.Count > MaxRememberedTransfers)
            {
                finished.Remove(finishedOrder.Dequeue());
            }
        }

        return status;
    }

    /// <summary>
    /// Finished outcomes remembered so a late duplicate gets the same answer,
    /// bounded by an eviction order.
    /// </summary>
    private readonly Dictionary<uint, ShadowFileTransferStatus> finished = [];
    private readonly Queue<uint> finishedOrder = [];

    /// <summary>
    /// Receiver state for the one transfer being assembled; Have is indexed by chunk index, and
    /// HaveCount counts its true entries.
    /// </summary>
    private sealed class Active
    {
        public required uint Id;
        public required string Name;
        public required long Size;
        public required uint ChunkCount;
        public required IFileSink Sink;
        public required bool[] Have;
        public uint HaveCount;
        public long BytesReceived;
        public byte[]? Digest;
        public long LastActivityMs;
        public bool Verifying;
    }

    private readonly Func<string, long, IFileSink> openSink;
    private Active? active;
}
