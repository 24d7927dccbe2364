/*
 * Immutable carrier that pairs a message type, session id and sequence with a body, all set once
 * in the constructor.
 */
namespace Melmera.Shadowing;

/// <summary>Decoded, already-decrypted shadow message.</summary>
public readonly struct ShadowMessage
{
    public ShadowMessage(ShadowMessageType type, ulong sessionId, uint sequence, ReadOnlyMemory<byte> body)
    {
        Type = type;
        SessionId = sessionId;
        Sequence = sequence;
        Body = body;
    }

    public ShadowMessageType Type { get; }

    public ulong SessionId { get; }

    public uint Sequence { get; }

    /// <summary>
    /// Storing ReadOnlyMemory copies no bytes, so the body still points at the caller's buffer,
    /// which must outlive this message.
    /// </summary>
    public ReadOnlyMemory<byte> Body { get; }
}
