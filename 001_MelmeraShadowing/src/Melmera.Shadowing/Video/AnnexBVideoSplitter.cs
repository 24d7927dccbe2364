using System;
using System.Collections.Generic;

namespace Melmera.Shadowing;

/// <summary>Buffers an Annex-B H.264 / HEVC byte stream and cuts it into access units at
/// access-unit delimiter NAL units.</summary>
public sealed class AnnexBVideoSplitter
{
    private readonly bool hevc;
    private bool sawFirstAud;
    private readonly List<byte> buffer = new();

    public AnnexBVideoSplitter(bool hevc = false)
    {
        this.hevc = hevc;
    }

    public void Append(ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
        {
            buffer.Add(value);
        }
    }

    /// <summary>Returns everything up to the second delimiter once two delimiters are buffered.</summary>
    public bool TryReadAccessUnit(out byte[] accessUnit)
    {
        accessUnit = Array.Empty<byte>();
        int start = FindAud(0);
        if (start < 0)
        {
            return false;
        }

        // This stays true even when no complete access unit has been returned yet.
        sawFirstAud = true;
        // Searches past the found start code so the same delimiter is not matched again.
        int next = FindAud(start + 3);
        if (next < 0)
        {
            return false;
        }

        // Any bytes buffered before the first delimiter go out with the first unit.
        accessUnit = buffer.GetRange(0, next).ToArray();
        buffer.RemoveRange(0, next);
        return true;
    }

    /// <summary>Hands out whatever is still buffered.</summary>
    public bool Flush(out byte[] accessUnit)
    {
        if (buffer.Count == 0)
        {
            accessUnit = Array.Empty<byte>();
            return false;
        }

        accessUnit = buffer.ToArray();
        buffer.Clear();
        return true;
    }

    public bool IsAudDelimited => sawFirstAud;

    /// <summary>Position of the start code (including a leading zero of a 4-byte start code)
    /// of the next delimiter at or after <paramref name="from"/>, or -1.</summary>
    private int FindAud(int from)
    {
        int i = Math.Max(0, from);
        int count = buffer.Count;
        // A start code is matched only once its header byte is buffered, so a split one is found
        // on a later call.
        while (i + 3 < count)
        {
            if (buffer[i] == 0 && buffer[i + 1] == 0 && buffer[i + 2] == 1)
            {
                int header = i + 3;
                if (header < count && IsAud(buffer[header]))
                {
                    // The extra zero of a 4-byte start code belongs to the following unit.
                    if (i <= 0 || buffer[i - 1] != 0)
                    {
                        return i;
                    }
                    return i - 1;
                }
                i = header;
            }
            else
            {
                i++;
            }
        }
        return -1;
    }

    private bool IsAud(byte nalHeader)
    {
        if (hevc)
        {
            // For HEVC, bits 1..6 of the first header byte hold nal_unit_type, and 35 is the
            // delimiter. For H.264, the low 5 bits hold it, and 9 is the delimiter.
            return (nalHeader >> 1 & 63) == 35;
        }
        return (nalHeader & 31) == 9;
    }
}
