using System.Collections.Concurrent;

namespace Melmera.Daemon.Shadowing;

/// <summary>
/// Bounded, allocation-light spine for shadow audit and lifecycle events.
/// Recording is a cheap, non-blocking no-op while the sink is disabled,
/// and the sink can only retain the counter-shaped
/// <see cref="ShadowAuditEntry"/> defined below, never raw frame material.
/// </summary>
internal sealed class ShadowAuditSink
{
    /// <summary>Hard cap on buffered, un-flushed audit events.</summary>
    public const int MaxBufferedEvents = 2048;

    private readonly ConcurrentQueue<ShadowAuditEntry> events = new();
    private volatile bool enabled;
    private int count;

    public bool Enabled
    {
        get => enabled;
        set => enabled = value;
    }

    /// <summary>
    /// Records an event. No-op (and allocation-free at this layer) when the
    /// sink is disabled. When enabled, enqueues up to
    /// <see cref="MaxBufferedEvents"/> entries; any further events are
    /// silently dropped rather than ever blocking a producer.
    /// </summary>
    public void Record(ShadowAuditEntry entry)
    {
        if (!enabled || entry is null)
        {
            return;
        }

        if (Volatile.Read(ref count) >= MaxBufferedEvents)
        {
            return;
        }

        if (entry.OccurredAtUtc == default)
        {
            entry.OccurredAtUtc = DateTime.UtcNow;
        }

        events.Enqueue(entry);
        Interlocked.Increment(ref count);
    }

    /// <summary>
    /// Drains and returns everything buffered up to now. The caller owns
    /// persistence/reporting.
    /// </summary>
    public IReadOnlyList<ShadowAuditEntry> Drain()
    {
        if (events.IsEmpty)
        {
            return Array.Empty<ShadowAuditEntry>();
        }

        List<ShadowAuditEntry> drained = [];
        while (events.TryDequeue(out ShadowAuditEntry? entry))
        {
            drained.Add(entry);
            Interlocked.Decrement(ref count);
        }

        return drained;
    }

    /// <summary>Discards any buffered events without reporting them.</summary>
    public void Clear()
    {
        while (events.TryDequeue(out _))
        {
            Interlocked.Decrement(ref count);
        }
    }
}

/// <summary>
/// A single privacy-safe audit record. By construction this type carries
/// only counters, outcomes, and identity metadata — there is intentionally
/// no field capable of holding raw pixel/keystroke material, so retention
/// of captured content is impossible through this spine.
/// </summary>
internal sealed class ShadowAuditEntry
{
    /// <summary>
    /// A short, fixed-vocabulary code such as session_started,
    /// session_ended, consent_prompted, consent_granted, consent_denied,
    /// capture_faulted, reconnected, emergency_stopped. Producers must
    /// only emit values from this vocabulary; the sink never validates
    /// or sanitizes it.
    /// </summary>
    public required string EventType { get; init; }

    public ulong ShadowSessionId { get; init; }

    public uint TargetSessionId { get; init; }

    public string ViewerClientId { get; init; } = string.Empty;

    public string ViewerAssignedIp { get; init; } = string.Empty;

    public string ViewerName { get; init; } = string.Empty;

    public string TargetUser { get; init; } = string.Empty;

    public string AclRuleName { get; init; } = string.Empty;

    public bool ConsentRequired { get; init; }

    public bool ControlGranted { get; init; }

    /// <summary>Fixed-vocabulary denial reason; empty when not denied.</summary>
    public string DenyReason { get; init; } = string.Empty;

    /// <summary>Session wall-clock duration in milliseconds, 0 if unknown.</summary>
    public long DurationMs { get; init; }

    /// <summary>Post-compression encoded throughput in bytes, 0 if unknown.</summary>
    public long BytesTransferred { get; init; }

    /// <summary>Set by the sink on <see cref="ShadowAuditSink.Record(ShadowAuditEntry)"/> when unset.</summary>
    public DateTime OccurredAtUtc { get; set; }
}
