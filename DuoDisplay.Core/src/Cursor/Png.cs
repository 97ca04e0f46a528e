/*
 * Encodes a straight RGBA buffer as a PNG byte array. The output has the fixed signature, then an
 * IHDR chunk for 8-bit truecolor with alpha, then one IDAT chunk of zlib-compressed scanlines,
 * each led by filter byte 0, then an empty IEND. WriteChunk frames every chunk the same way, with
 * a big-endian length, an ASCII type, the data and a CRC-32 over type and data. The CRC uses a
 * lookup table that is built once, when the type is initialized.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace DuoDisplay.Core.Cursor;

/// <summary>
/// Just enough PNG to carry the pointer bitmap, written by hand: adding an imaging dependency
/// for one small, fixed-format image is not worth it.
/// </summary>
public static class Png
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly uint[] CrcTable = BuildCrcTable();

    public static byte[] EncodeRgba(int width, int height, ReadOnlySpan<byte> rgba)
    {
        // Rows must be packed with no padding, four bytes per pixel: a 32x32 pointer needs exactly
        // 4096 bytes.
        if (rgba.Length != width * height * 4)
            throw new ArgumentException("RGBA 크기가 맞지 않아요");

        var output = new MemoryStream();
        output.Write(Signature);

        var ihdr = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr, (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4), (uint)height);
        ihdr[8] = 8;  // bit depth
        ihdr[9] = 6;  // truecolor + alpha
        WriteChunk(output, "IHDR", ihdr);

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            // Each scanline is preceded by its filter byte (0 = none, the cheapest to produce).
            for (var y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                zlib.Write(rgba.Slice(y * width * 4, width * 4));
            }
        }
        // The compressed bytes are read only after the zlib block has closed, because disposing
        // the stream flushes its final data; leaveOpen keeps the MemoryStream usable at this
        // point.
        WriteChunk(output, "IDAT", compressed.ToArray());
        WriteChunk(output, "IEND", []);

        return output.ToArray();
    }

    private static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)data.Length);
        output.Write(header);

        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);

        // The CRC covers the type and the data but not the length, and the four-byte header span
        // is reused to write it.
        BinaryPrimitives.WriteUInt32BigEndian(header, Crc(typeBytes, data));
        output.Write(header);
    }

    internal static uint Crc(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        // Standard CRC-32: the register starts at all ones and is inverted at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var b in type) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (var b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (var n = 0u; n < 256; n++)
        {
            var c = n;
            for (var i = 0; i < 8; i++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
