/*
 * Builds and parses two binary framings for shadow messages: an in-band form carrying a version
 * byte and session id, and a shorter pipe form without them. Encoders throw on oversized bodies,
 * while decoders return false on a short header, a wrong version, an oversized declared body or a
 * length mismatch. ShadowPipeFraming reads and writes pipe frames on a stream and hands each
 * assembled frame to TryDecodePipe.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Melmera.Shadowing;

public static class ShadowCodec
{
    public static byte[] EncodeInBand(ShadowMessageType type, ulong sessionId, uint sequence, ReadOnlySpan<byte> body)
    {
        ThrowIfBodyTooLarge(body.Length);
        // Header bytes are laid out as 0 version 1, 1 type, 2-9 session id, 10-13 sequence and
        // 14-17 body length, all little-endian.
        var buffer = new byte[ShadowProtocol.InBandHeaderBytes + body.Length];
        buffer[0] = 1;
        buffer[1] = (byte)type;
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(2, 8), sessionId);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(10, 4), sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(14, 4), (uint)body.Length);
        body.CopyTo(buffer.AsSpan(ShadowProtocol.InBandHeaderBytes));
        return buffer;
    }

    public static bool TryDecodeInBand(ReadOnlyMemory<byte> payload, out ShadowMessage message)
    {
        message = default;
        var span = payload.Span;
        if (span.Length < ShadowProtocol.InBandHeaderBytes || span[0] != 1)
        {
            return false;
        }

        var type = span[1];
        var sessionId = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(2, 8));
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(10, 4));
        var bodyLength = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(14, 4));
        // The bound is tested before the int cast so the cast only sees a bounded length. The
        // exact-length test rejects both truncated buffers and trailing bytes, e.g. a 5-byte body
        // needs the header plus exactly 5 bytes.
        if (bodyLength > ShadowProtocol.MaxBodyBytes || span.Length != ShadowProtocol.InBandHeaderBytes + (int)bodyLength)
        {
            return false;
        }

        // The body slices payload without copying, so it shares the caller's buffer.
        message = new ShadowMessage((ShadowMessageType)type, sessionId, sequence, payload.Slice(ShadowProtocol.InBandHeaderBytes, (int)bodyLength));
        return true;
    }

    // Pipe framing drops the version byte and session id of the in-band header.
    public static byte[] EncodePipe(ShadowMessageType type, uint sequence, ReadOnlySpan<byte> body)
    {
        ThrowIfBodyTooLarge(body.Length);
        var buffer = new byte[ShadowProtocol.PipeHeaderBytes + body.Length];
        buffer[0] = (byte)type;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(1, 4), sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(5, 4), (uint)body.Length);
        body.CopyTo(buffer.AsSpan(ShadowProtocol.PipeHeaderBytes));
        return buffer;
    }

    public static bool TryDecodePipe(ReadOnlyMemory<byte> payload, out ShadowMessage message)
    {
        message = default;
        var span = payload.Span;
        if (span.Length < ShadowProtocol.PipeHeaderBytes)
        {
            return false;
        }

        var type = span[0];
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(1, 4));
        var bodyLength = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(5, 4));
        if (bodyLength > ShadowProtocol.MaxBodyBytes || span.Length != ShadowProtocol.PipeHeaderBytes + (int)bodyLength)
        {
            return false;
        }

        // Pipe frames carry no session id, so it is set to 0.
        message = new ShadowMessage((ShadowMessageType)type, 0UL, sequence, payload.Slice(ShadowProtocol.PipeHeaderBytes, (int)bodyLength));
        return true;
    }

    /// <summary>
    /// Runs before allocation, so an oversized body throws instead of producing a frame that
    /// decoders would reject.
    /// </summary>
    private static void ThrowIfBodyTooLarge(int length)
    {
        if (length > ShadowProtocol.MaxBodyBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, $"Shadow message body exceeds {ShadowProtocol.MaxBodyBytes} bytes; split frames into bands instead.");
        }
    }
}

// Pipe stream framing: [u8 type][u32 sequence][u32 bodyLength][body].
public static class ShadowPipeFraming
{
    public static async Task WriteAsync(Stream stream, ShadowMessageType type, uint sequence, ReadOnlyMemory<byte> body, CancellationToken cancellationToken)
    {
        var buffer = ShadowCodec.EncodePipe(type, sequence, body.Span);
        // Flushing after each frame lets the peer see each message without waiting for further
        // writes.
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    // Returns null on clean end-of-stream.
    public static async Task<ShadowMessage?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[ShadowProtocol.PipeHeaderBytes];
        // Null means the stream ended before any header byte; ending partway through the header
        // throws from TryReadExactAsync instead.
        if (!await TryReadExactAsync(stream, header, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        var bodyLength = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(5, 4));
        // Checked before allocating, so a corrupt header cannot demand a buffer beyond the
        // protocol maximum.
        if (bodyLength > ShadowProtocol.MaxBodyBytes)
        {
            throw new InvalidDataException($"Shadow pipe frame declares body of {bodyLength} bytes (max {ShadowProtocol.MaxBodyBytes}).");
        }

        var frame = new byte[ShadowProtocol.PipeHeaderBytes + (int)bodyLength];
        header.CopyTo(frame, 0);
        // A zero-length body needs no further read.
        if (bodyLength > 0 && !await TryReadExactAsync(stream, frame.AsMemory(ShadowProtocol.PipeHeaderBytes), cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException("Shadow pipe stream ended mid-frame.");
        }

        // The frame is sized exactly to header plus body, and the decoded body slices this fresh
        // per-call array.
        if (!ShadowCodec.TryDecodePipe(frame, out var message))
        {
            throw new InvalidDataException("Shadow pipe frame failed to decode.");
        }

        return message;
    }

    /// <summary>
    /// Loops because one ReadAsync call may return fewer bytes than asked. Returns false only when
    /// nothing was read, so a clean close between frames is told apart from a cut mid-read, which
    /// throws.
    /// </summary>
    private static async Task<bool> TryReadExactAsync(Stream stream, Memory<byte> destination, CancellationToken cancellationToken)
    {
        var offset = 0;
        while (offset < destination.Length)
        {
            var read = await stream.ReadAsync(destination.Slice(offset), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                if (offset == 0)
                {
                    return false;
                }
                throw new InvalidDataException("Shadow pipe stream ended mid-frame.");
            }
            offset += read;
        }
        return true;
    }
}
