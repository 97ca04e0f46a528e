/*
 * Checks the cursor code against worked numbers: mapping a physical pointer position into a
 * display's rectangle, and turning pointer shapes into RGBA pixels and a PNG message. The PNG test
 * walks the chunks itself, recomputes every CRC, and then inflates the image data to check each
 * pixel byte.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using DuoDisplay.Core.Cursor;
using DuoDisplay.Core.Protocol;

namespace DuoDisplay.Tests;

public class CursorTests
{
    [Fact]
    public void PositionIsRelativeToTheDisplayWithExclusiveEdges()
    {
        // 960 of 1920 gives 0.5 and 270 of 1080 gives 0.25. The left and top edges count as
        // inside, the right and bottom edges as outside, and a zero-width display hides the
        // cursor.
        Assert.Equal(new Message.Cursor(0.5, 0.25, true), CursorGeometry.Position(2880, 270, 1920, 0, 1920, 1080));
        Assert.Equal(new Message.Cursor(0, 0, true), CursorGeometry.Position(1920, 0, 1920, 0, 1920, 1080));
        Assert.Equal(Message.Cursor.Hidden, CursorGeometry.Position(3840, 10, 1920, 0, 1920, 1080));
        Assert.Equal(Message.Cursor.Hidden, CursorGeometry.Position(1920, 1080, 1920, 0, 1920, 1080));
        Assert.Equal(Message.Cursor.Hidden, CursorGeometry.Position(0, 0, 0, 0, 0, 1080));
    }

    [Fact]
    public void ColorShapeBecomesAValidPngMessage()
    {
        // 2x2 BGRA with a padded pitch of 12 bytes.
        byte[] bgra = [1, 2, 3, 255, 4, 5, 6, 128, 0, 0, 0, 0, 7, 8, 9, 0, 10, 11, 12, 64, 0, 0, 0, 0];
        var image = CursorShape.ToMessage(new PointerShape(PointerShapeType.Color, 2, 2, 12, 1, 0, bgra), 200, 100)!;
        // A 2-pixel shape on a 200×100 display gives fractions of 0.01 and 0.02, and hotspot x 1
        // over 2 pixels gives 0.5.
        Assert.Equal((0.01, 0.02, 0.5, 0.0), (image.WidthFraction, image.HeightFraction, image.HotspotX, image.HotspotY));

        var png = image.Png;
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        var chunks = new List<(string Type, byte[] Data)>();
        for (var at = 8; at < png.Length;)
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at));
            var type = png.AsSpan(at + 4, 4);
            var data = png.AsSpan(at + 8, length);
            Assert.Equal(Crc32([.. type, .. data]), BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at + 8 + length)));
            chunks.Add((System.Text.Encoding.ASCII.GetString(type), data.ToArray()));
            // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so the next
            // chunk starts 12 bytes past the data length.
            at += 12 + length;
        }
        Assert.Equal(["IHDR", "IDAT", "IEND"], chunks.Select(c => c.Type));
        Assert.Equal(new byte[] { 0, 0, 0, 2, 0, 0, 0, 2, 8, 6, 0, 0, 0 }, chunks[0].Data);

        using var inflated = new MemoryStream();
        using (var zlib = new ZLibStream(new MemoryStream(chunks[1].Data), CompressionMode.Decompress)) zlib.CopyTo(inflated);
        // Each row gets filter byte 0 in front, BGRA becomes RGBA, and the 4 pad bytes of the
        // 12-byte pitch are dropped.
        Assert.Equal(new byte[] { 0, 3, 2, 1, 255, 6, 5, 4, 128, 0, 9, 8, 7, 0, 12, 11, 10, 64 }, inflated.ToArray());
    }

    // Bitwise CRC-32, independent of the encoder's table.
    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    [Fact]
    public void MonochromeAndMaskedColorRules()
    {
        // 4 pixels wide, AND row then XOR row: AND 0011, XOR 0101.
        var mono = CursorShape.ToRgba(new PointerShape(PointerShapeType.Monochrome, 4, 2, 1, 0, 0, [0b0011_0000, 0b0101_0000]));
        Assert.Equal((4, 1), (mono.Width, mono.Height));
        // Height 2 holds both masks, which leaves one row of pixels. AND/XOR 0/0 gives black, 0/1
        // white, 1/0 transparent, and 1/1, an inversion, gives opaque black.
        Assert.Equal(new byte[] { 0, 0, 0, 255, 255, 255, 255, 255, 0, 0, 0, 0, 0, 0, 0, 255 }, mono.Rgba);

        // Mask 0 replaces; mask set with XOR 0 keeps (transparent), with XOR colour inverts (black).
        var masked = CursorShape.ToRgba(new PointerShape(PointerShapeType.MaskedColor, 3, 1, 12, 0, 0, [1, 2, 3, 0, 0, 0, 0, 255, 9, 9, 9, 255]));
        Assert.Equal(new byte[] { 3, 2, 1, 255, 0, 0, 0, 0, 0, 0, 0, 255 }, masked.Rgba);

        Assert.Null(CursorShape.ToMessage(new PointerShape(PointerShapeType.Color, 0, 0, 0, 0, 0, []), 100, 100));
    }
}
