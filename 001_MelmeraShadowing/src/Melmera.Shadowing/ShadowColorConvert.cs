/*
 * Converts a BGRA frame to NV12 in two passes over the source: one writes a luma byte per pixel,
 * and the other writes one averaged U,V pair per 2x2 block. The alpha byte is never read.
 */
using System;

namespace Melmera.Shadowing;

// Full-frame BGRA → NV12 conversion. ITU-R BT.601 limited range, 4:2:0
// (chroma averaged over each 2x2 block); an odd trailing row or column is dropped.
public static class ShadowColorConvert
{
    // NV12: full-resolution Y plane followed by interleaved UV plane ((w/2)*(h/2)*2).
    public static byte[] BgraToNv12(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        var evenWidth = width & ~1;
        var evenHeight = height & ~1;
        // Output is tightly packed at evenWidth regardless of stride, e.g. a 5x3 frame becomes
        // 4x2, giving 8 Y bytes plus 4 UV bytes, 12 in all.
        var output = new byte[(evenWidth * evenHeight) + (evenWidth * (evenHeight / 2))];
        var uvOffset = evenWidth * evenHeight;

        for (var y = 0; y < evenHeight; y++)
        {
            var row = y * stride;
            var yRow = y * evenWidth;
            for (var x = 0; x < evenWidth; x++)
            {
                var i = row + (x * 4);
                int blue = bgra[i], green = bgra[i + 1], red = bgra[i + 2];
                // Integer BT.601 luma; black maps to 16 and white to (220*255+128)>>8 + 16 = 235.
                output[yRow + x] = (byte)((((66 * red) + (129 * green) + (25 * blue) + 128) >> 8) + 16);
            }
        }

        for (var y = 0; y < evenHeight; y += 2)
        {
            // Each UV row holds evenWidth/2 pairs, so one row is evenWidth bytes and covers two
            // luma rows.
            var uvRow = uvOffset + ((y / 2) * evenWidth);
            for (var x = 0; x < evenWidth; x += 2)
            {
                int blue = 0, green = 0, red = 0;
                for (var dy = 0; dy < 2; dy++)
                {
                    var row = (y + dy) * stride;
                    for (var dx = 0; dx < 2; dx++)
                    {
                        var i = row + ((x + dx) * 4);
                        blue += bgra[i];
                        green += bgra[i + 1];
                        red += bgra[i + 2];
                    }
                }
                blue /= 4; green /= 4; red /= 4;
                var u = (((-38 * red) - (74 * green) + (112 * blue) + 128) >> 8) + 128;
                var v = (((112 * red) - (94 * green) - (18 * blue) + 128) >> 8) + 128;
                var j = uvRow + x;
                output[j] = (byte)u;
                output[j + 1] = (byte)v;
            }
        }

        return output;
    }
}
