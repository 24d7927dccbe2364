namespace Melmera.Shadowing;

/// <summary>
/// One input on the reliable, ordered input channel: its sequence number, message type and
/// encoded body.
/// </summary>
public readonly record struct ReliableInput(uint Sequence, ShadowMessageType Type, byte[] Body);

/// <summary>
/// Sender-side of the reliability layer: assigns sequence numbers, tracks un-ACKed inputs, and
/// reports what is due for retransmit. Pure state, no I/O.
///
/// Bounded retransmission, not forever: an acknowledgement that was lost must not leave an
/// obsolete key event permanently ahead of every later one on a lossy link.
/// </summary>
public sealed class ReliableInputSender
{
    /// <summary>Default bounds of the retransmit timeout, and how many sends an input gets before
    /// it is given up.</summary>
    public const int MinRetransmitMs = 40;
    public const int MaxRetransmitMs = 400;
    public const int MaxAttempts = 6;

    private readonly int minRetransmitMs;
    private readonly int maxRetransmitMs;
    private uint nextSequence;
    private int retransmitMs;

    public ReliableInputSender()
        : this(initialSequence: 0, MinRetransmitMs, MaxRetransmitMs)
    {
    }

    public ReliableInputSender(uint initialSequence, int minRetransmitMs, int maxRetransmitMs)
    {
        // A zero or negative minimum would make every in-flight input due on every poll.
        if (minRetransmitMs <= 0 || maxRetransmitMs < minRetransmitMs)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxRetransmitMs), "retransmit bounds must satisfy 0 < min <= max");
        }

        nextSequence = initialSequence;
        this.minRetransmitMs = minRetransmitMs;
        this.maxRetransmitMs = maxRetransmitMs;
        retransmitMs = minRetransmitMs;
    }

    /// <summary>
    /// Live RTT → timeout (twice the round trip), clamped to the configured bounds.
    /// </summary>
    public void UpdateRtt(int rttMs)
    {
        // For example, RTT 15 gives 40, RTT 100 gives 200 and RTT 300 gives 400 with the default
        // bounds.
        retransmitMs = Math.Clamp(rttMs * 2, minRetransmitMs, maxRetransmitMs);
    }

    public int RetransmitMs => retransmitMs;

    public int InFlightCount => inFlight.Count;

    /// <summary>Drops every un-ACKed input without counting it as abandoned.</summary>
    public void DiscardInFlight()
    {
        // AbandonedCount and LastAbandoned are left unchanged.
        inFlight.Clear();
    }

    public ReliableInput Enqueue(ShadowMessageType type, Func<uint, byte[]> encodeBody, long nowMs)
    {
        // Sequence numbers wrap: 0 follows 0xFFFFFFFF.
        var sequence = nextSequence++;
        // The body encoder receives the assigned sequence so it can embed it.
        var input = new ReliableInput(sequence, type, encodeBody(sequence));
        inFlight[sequence] = new Pending
        {
            Input = input,
            LastSentMs = nowMs,
            Attempts = 1,
        };

        // Bound the queue: a sender that hears no ACKs would otherwise keep adding entries
        // without limit. Oldest entries fall off first and are counted as abandoned.
        lastAbandoned.Clear();
        // LastAbandoned is cleared first, so it lists only entries dropped by this call.
        while (inFlight.Count > MaxInFlight)
        {
            var oldest = FirstKey();
            inFlight.Remove(oldest);
            AbandonedCount++;
            lastAbandoned.Add(oldest);
        }

        return input;
    }

    /// <summary>
    /// Takes no RTT sample. An unknown or already-acknowledged sequence is a no-op.
    /// </summary>
    public void OnAck(uint sequence)
    {
        inFlight.Remove(sequence);
    }

    // ---------------- bounded retransmission ----------------

    /// <summary>
    /// Sequences given up on by the last <see cref="Enqueue"/> or <see cref="CollectDue"/> call
    /// rather than acknowledged.
    /// </summary>
    public IReadOnlyList<uint> LastAbandoned => lastAbandoned;

    /// <summary>
    /// The dictionary is ordered by numeric value, not send order. After a wrap these differ, which
    /// is why FirstKey scans by age.
    /// </summary>
    private readonly SortedDictionary<uint, Pending> inFlight = new();
    private readonly List<uint> lastAbandoned = new();

    public long AbandonedCount { get; private set; }

    /// <summary>At most this many inputs are ever pending. Retransmission gives up per entry only
    /// after MaxAttempts, so a sender whose ACKs stop arriving entirely would otherwise grow
    /// inFlight without bound; past this bound the oldest entry is abandoned eagerly in Enqueue.</summary>
    public const int MaxInFlight = 256;

    private sealed class Pending
    {
        public required ReliableInput Input;
        public long LastSentMs;
        public int Attempts;
    }

    // ---------------- acknowledgement ----------------

    /// <summary>Acknowledges an input and, when it was sent only once, feeds its round trip into
    /// the retransmit timeout.</summary>
    public void OnAck(uint sequence, long nowMs)
    {
        if (inFlight.TryGetValue(sequence, out var pending))
        {
            // Karn's rule — a segment that was retransmitted has an ambiguous round trip (the ACK
            // could answer either copy), so it must not feed the estimate.
            if (pending.Attempts == 1)
            {
                var sampleMs = nowMs - pending.LastSentMs;
                // A negative sample is ignored. The 2^30 cap keeps rttMs * 2 in UpdateRtt from
                // overflowing int.
                if (sampleMs >= 0 && sampleMs < 1 << 30)
                {
                    UpdateRtt(unchecked((int)sampleMs));
                }
            }

            inFlight.Remove(sequence);
        }
    }

    // ---------------- retransmission ----------------

    public IReadOnlyList<ReliableInput> CollectDue(long nowMs)
    {
        // LastAbandoned reflects only this call.
        lastAbandoned.Clear();
        List<ReliableInput>? due = null;
        List<uint>? exhausted = null;
        foreach (var kv in inFlight)
        {
            var pending = kv.Value;
            // For example, with a 40 ms timeout, an input sent at 1000 is resent at 1040 or later.
            if (nowMs - pending.LastSentMs < retransmitMs)
            {
                continue;
            }

            // Sent MaxAttempts times without an ACK: give it up.
            if (pending.Attempts >= MaxAttempts)
            {
                (exhausted ??= new List<uint>()).Add(kv.Key);
                continue;
            }

            // Attempts counts every send, including the first. With MaxAttempts 6, an input goes
            // out six times and is abandoned at the next due check.
            pending.Attempts++;
            pending.LastSentMs = nowMs;
            (due ??= new List<ReliableInput>()).Add(pending.Input);
        }

        // Removal waits until after the loop because modifying a SortedDictionary while
        // enumerating it throws.
        if (exhausted != null)
        {
            foreach (var sequence in exhausted)
            {
                inFlight.Remove(sequence);
                AbandonedCount++;
                lastAbandoned.Add(sequence);
            }
        }

        return due ?? (IReadOnlyList<ReliableInput>)Array.Empty<ReliableInput>();
    }

    private uint FirstKey()
    {
        // The oldest by age, not by value: sequence numbers wrap.
        uint oldest = 0;
        // Every in-flight key has an age of at least 1, so the first key seen replaces this start
        // value.
        uint oldestAge = 0;
        foreach (var key in inFlight.Keys)
        {
            // For example, with nextSequence 2, key 0xFFFFFFFE has age 4 and is older than key 1,
            // which has age 1.
            var age = unchecked(nextSequence - key);
            if (age > oldestAge)
            {
                oldest = key;
                oldestAge = age;
            }
        }

        return oldest;
    }
}

/// <summary>
/// Receiver-side: turns retransmitted or out-of-order deliveries into exactly-once injection.
/// </summary>
public sealed class ReliableInputReceiver
{
    /// <summary>How far back a retransmit may legitimately arrive. A duplicated datagram delayed
    /// further back than this must NOT re-inject a key.</summary>
    public const int WindowSize = 1024;

    private bool hasSeen;
    private uint highest;

    /// <summary>Returns true when this input should be injected on the host right now.</summary>
    public bool ShouldInject(uint sequence)
    {
        // The very first input is accepted whatever its number, since no window exists yet.
        if (hasSeen && IsBeforeWindow(sequence))
        {
            return false;
        }

        // A sequence already in the set is a duplicate within the window and is not re-injected.
        if (!applied.Add(sequence))
        {
            return false;
        }

        // Highest advances under wrap-aware comparison, so 0 after 0xFFFFFFFF counts as newer.
        if (!hasSeen || SequenceGreater(sequence, highest))
        {
            highest = sequence;
            hasSeen = true;
        }

        PruneBelowWindow();
        return true;
    }

    private bool IsBeforeWindow(uint sequence)
    {
        var distance = Distance(highest, sequence);
        // For example, with highest 5000, sequence 3976 (distance 1024) is rejected, while 3977 is
        // still checked against the set.
        return SequenceGreater(highest, sequence) && distance >= WindowSize;
    }

    private void PruneBelowWindow()
    {
        // Pruning waits until the set exceeds 2048 entries so that RemoveWhere runs rarely.
        // Entries older than the window that are still kept are already refused by IsBeforeWindow.
        if (applied.Count <= WindowSize * 2)
        {
            return;
        }

        applied.RemoveWhere(sequence => SequenceGreater(highest, sequence) && Distance(highest, sequence) >= WindowSize);
    }

    private static bool SequenceGreater(uint a, uint b)
    {
        // This is a signed difference. For example, 2 is greater than 0xFFFFFFFE, since 2 -
        // 0xFFFFFFFE wraps to 4. At exactly 2^31 apart, neither is greater.
        return unchecked((int)(a - b)) > 0;
    }

    private static uint Distance(uint a, uint b)
    {
        return a - b;
    }

    private readonly HashSet<uint> applied = new();
}
