using DuoDisplay.Core.Protocol;

namespace DuoDisplay.Core.Cursor;

/// <summary>
/// Turns any Windows pointer shape into straight RGBA with its hotspot, then into a PNG for the
/// wire. RGBA + hotspot + a size relative to the screen is all the phone needs to draw the
/// pointer precisely.
/// </summary>
public static class CursorShape
{
    /// <summary>
    /// Shapes of an unknown type come out fully transparent. A 32x64 monochrome shape gives a 32x32
    /// image, and an odd height drops its last row.
    /// </summary>
    public static (int Width, int Height, byte[] Rgba) ToRgba(PointerShape shape)
    {
        // Monochrome doubles its height: the top half is AND, the bottom half is XOR.
        var height = shape.Type == PointerShapeType.Monochrome ? shape.Height / 2 : shape.Height;
        var width = shape.Width;
        // Tightly packed, row-major, 4 bytes per pixel, which is what Png.EncodeRgba requires.
        var rgba = new byte[width * height * 4];

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var (r, g, b, a) = shape.Type switch
                {
                    PointerShapeType.Monochrome => Monochrome(shape, x, y, height),
                    PointerShapeType.Color => Color(shape, x, y),
                    PointerShapeType.MaskedColor => MaskedColor(shape, x, y),
                    _ => ((byte)0, (byte)0, (byte)0, (byte)0),
                };
                var at = (y * width + x) * 4;
                rgba[at]     = r;
                rgba[at + 1] = g;
                rgba[at + 2] = b;
                rgba[at + 3] = a;
            }
        }
        return (width, height, rgba);
    }

    /// <summary>
    /// Everything the phone needs to draw the pointer, in screen-relative terms. Null for a
    /// shape with no pixels - sending zero-sized fractions would just draw a garbage rectangle.
    /// </summary>
    public static Message.CursorImage? ToMessage(PointerShape shape, int displayWidth, int displayHeight)
    {
        // A zero-width shape yields an empty buffer here and is turned away by the check below.
        var (width, height, rgba) = ToRgba(shape);
        if (width <= 0 || height <= 0 || displayWidth <= 0 || displayHeight <= 0)
            return null;

        // The size is a fraction of the display, but the hotspot is a fraction of the pointer. A
        // 32x32 pointer on 1920x1080 gives about 0.0167 x 0.0296, and hotspot (16,16) gives 0.5,
        // 0.5.
        return new Message.CursorImage(
            Png.EncodeRgba(width, height, rgba),
            (double)width  / displayWidth,
            (double)height / displayHeight,
            (double)shape.HotspotX / width,
            (double)shape.HotspotY / height);
    }

    private static (byte R, byte G, byte B, byte A) Monochrome(PointerShape s, int x, int y, int height)
    {
        // The most significant bit is the leftmost pixel. x = 10 reads byte 1 with mask 0x20.
        var bit   = (byte)(0x80 >> (x % 8));
        var andBit = (s.Buffer[y * s.Pitch + x / 8] & bit) != 0;
        // The XOR mask is the bottom half, starting `height` rows down.
        var xorBit = (s.Buffer[(y + height) * s.Pitch + x / 8] & bit) != 0;
        // Straight RGBA cannot say "invert what is underneath", so inversion is drawn as opaque
        // black.
        return (andBit, xorBit) switch
        {
            (false, false) => (0, 0, 0, 255),       // black
            (false, true)  => (255, 255, 255, 255), // white
            (true, false)  => (0, 0, 0, 0),         // transparent
            (true, true)   => (0, 0, 0, 255),       // inverted - approximated
        };
    }

    // DXGI's color shapes are BGRA rows, Pitch bytes apart.
    private static (byte R, byte G, byte B, byte A) Color(PointerShape s, int x, int y)
    {
        // Rows are Pitch bytes apart, which may be more than width * 4.
        var at = y * s.Pitch + x * 4;
        // Reorders BGRA into RGBA.
        return (s.Buffer[at + 2], s.Buffer[at + 1], s.Buffer[at], s.Buffer[at + 3]);
    }

    private static (byte R, byte G, byte B, byte A) MaskedColor(PointerShape s, int x, int y)
    {
        var at = y * s.Pitch + x * 4;
        var b = s.Buffer[at];
        var g = s.Buffer[at + 1];
        var r = s.Buffer[at + 2];

        // Here the fourth byte is a mask flag, not opacity, so it is never copied into the output
        // alpha.
        return s.Buffer[at + 3] == 0
            ? (r, g, b, (byte)255)                                      // mask = 0 -> replace
            : (r | g | b) is 0 ? ((byte)0, (byte)0, (byte)0, (byte)0)   // XOR = 0 -> keep: transparent
                               : ((byte)0, (byte)0, (byte)0, (byte)255);// XOR = 1 -> invert: approximated
    }
}
