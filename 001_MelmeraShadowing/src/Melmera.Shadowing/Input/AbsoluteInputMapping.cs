using System;

namespace Melmera.Shadowing;

/// <summary>Maps viewer pointer positions onto the host's virtual desktop and into the
/// 0..65535 absolute coordinate space used for injected mouse input.</summary>
public static class AbsoluteInputMapping
{
    /// <summary>Maps a normalized (0..65535) position on the viewer's frame onto a pixel of the
    /// captured rectangle in virtual-desktop coordinates, clamped inside that rectangle.</summary>
    public static (int, int) SurfaceToVirtual(ushort xNorm, ushort yNorm, CaptureGeometry g)
    {
        int width = Math.Max(1, g.Width);
        int height = Math.Max(1, g.Height);
        // The long product avoids int overflow. xNorm 65535 gives width, which the clamp pulls
        // back to the last pixel.
        int x = g.OriginX + (int)((long)xNorm * width / 65535L);
        int y = g.OriginY + (int)((long)yNorm * height / 65535L);
        x = Math.Clamp(x, g.OriginX, g.OriginX + width - 1);
        y = Math.Clamp(y, g.OriginY, g.OriginY + height - 1);
        return (x, y);
    }

    /// <summary>Converts a virtual-desktop pixel into absolute input coordinates (0..65535)
    /// spanning the whole virtual desktop.</summary>
    public static (int, int) VirtualToAbsolute(int x, int y, VirtualScreen v)
    {
        int width = Math.Max(1, v.Width);
        int height = Math.Max(1, v.Height);
        x = Math.Clamp(x, v.Left, v.Left + width - 1);
        y = Math.Clamp(y, v.Top, v.Top + height - 1);
        // Width 1920: pixel 0 maps to 1 and pixel 1919 to 1919 × 65536 / 1920 + 1 = 65502.
        int absoluteX = (int)Math.Clamp((x - v.Left) * 65536L / width + 1L, 0L, 65535L);
        int absoluteY = (int)Math.Clamp((y - v.Top) * 65536L / height + 1L, 0L, 65535L);
        return (absoluteX, absoluteY);
    }

    /// <summary>Converts an absolute input coordinate back into a pixel offset within
    /// <paramref name="extent"/>.</summary>
    public static int AbsoluteToPixel(int absolute, int extent)
    {
        // Shifting by 16 divides by 65536, e.g. 32768 on a 1920 extent gives 960.
        return (int)((long)absolute * extent >> 16);
    }
}
