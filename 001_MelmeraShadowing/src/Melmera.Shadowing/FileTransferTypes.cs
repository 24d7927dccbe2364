namespace Melmera.Shadowing;

/// <summary>Snapshot of one outbound file transfer, raised by <see cref="BulkTransferOutbox.Changed"/>.</summary>
public sealed record FileTransferReport(uint TransferId, string Name, long Size, long BytesAcked, FileTransferState State, string? Reason);

/// <summary>A message the outbox wants sent to the peer: its type and JSON or chunk body.</summary>
public sealed record OutboundFileMessage(ShadowMessageType Type, byte[] Body);

/// <summary>Chunking of a file into <see cref="FileChunk.MaxPayloadBytes"/> pieces; an empty file is one empty chunk.</summary>
public static class FileTransferLimits
{
    public static uint ChunkCountFor(long size) =>
        size <= 0 ? 1u : (uint)((size + FileChunk.MaxPayloadBytes - 1) / FileChunk.MaxPayloadBytes);

    public static int PayloadLengthFor(long size, uint index, uint chunkCount) =>
        index + 1 < chunkCount ? FileChunk.MaxPayloadBytes : (int)(size - (long)index * FileChunk.MaxPayloadBytes);
}

/// <summary>Turns a name offered by the peer into a plain file name: no folders, no reserved characters.</summary>
public static class FileNameSanitizer
{
    private const int MaxNameChars = 255;

    public static string Sanitize(string name)
    {
        var leaf = (name ?? string.Empty).Replace('\\', '/');
        leaf = leaf[(leaf.LastIndexOf('/') + 1)..];
        var chars = leaf.Where(c => !char.IsControl(c) && "<>:\"|?*".IndexOf(c) < 0).ToArray();
        var clean = new string(chars).Trim().TrimEnd('.');
        if (clean.Length == 0 || clean == "." || clean == "..")
        {
            return "file";
        }

        return clean.Length > MaxNameChars ? clean[..MaxNameChars] : clean;
    }
}
