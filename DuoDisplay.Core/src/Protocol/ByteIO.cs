/*
 * Serializes and parses protocol fields in big-endian order. ByteWriter appends fixed-width
 * integers, doubles and length-prefixed blobs to a growing buffer. ByteReader walks a span with a
 * forward-only offset and throws ProtocolException with MalformedPayload whenever fewer bytes
 * remain than a read needs, so a truncated payload never yields partial values.
 */
using System.Buffers.Binary;

namespace DuoDisplay.Core.Protocol;

/// <summary>
/// 읽고 쓰기는 전부 빅엔디언이다. 네트워크 바이트 순서라서 보이기도 하고, PC의 리틀엔디언과
/// 아이폰의 기본 표현을 섞어 생기는 사고를 막으려는 의도이기도 하다.
/// </summary>
internal sealed class ByteWriter
{
    private readonly MemoryStream stream = new();

    public void U8(byte value) => stream.WriteByte(value);

    public void U16(ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        stream.Write(bytes);
    }

    public void U32(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    public void U64(ulong value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
        stream.Write(bytes);
    }

    /// <summary>
    /// The double travels as its raw IEEE 754 bit pattern, so negative zero and infinities come
    /// back unchanged through ByteReader.F64.
    /// </summary>
    public void F64(double value) => U64((ulong)BitConverter.DoubleToInt64Bits(value));

    public void Bytes(ReadOnlySpan<byte> value) => stream.Write(value);

    public void LengthPrefixed(ReadOnlySpan<byte> value)
    {
        // The four-byte length comes first, matching ByteReader.LengthPrefixed; a 3-byte value
        // writes 00 00 00 03 followed by the three bytes.
        U32((uint)value.Length);
        Bytes(value);
    }

    public byte[] ToArray() => stream.ToArray();

    public static ushort ClampU16(int value) => (ushort)Math.Clamp(value, 0, ushort.MaxValue);
    /// <summary>
    /// Negative counts become 0 instead of wrapping to a huge unsigned value.
    /// </summary>
    public static uint ClampU32(int value) => value < 0 ? 0 : (uint)value;
}

internal ref struct ByteReader
{
    private readonly ReadOnlySpan<byte> data;
    private int offset;

    public ByteReader(ReadOnlySpan<byte> data)
    {
        this.data = data;
    }

    public bool IsAtEnd => offset == data.Length;

    public byte U8() => Take(1)[0];
    public ushort U16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
    public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
    public ulong U64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));
    public double F64() => BitConverter.Int64BitsToDouble((long)U64());

    public byte[] LengthPrefixed()
    {
        var length = U32();
        // 넘치는 길이표를 읽어 놓고 쓰는 일만 않는다. 말없이 끊지도 않는다.
        if (length > int.MaxValue)
            throw new ProtocolException(ProtocolError.MalformedPayload);
        return Take((int)length).ToArray();
    }

    public byte[] Rest()
    {
        // Consumes everything left, returning an empty array when the reader is already at the
        // end.
        var tail = data[offset..].ToArray();
        offset = data.Length;
        return tail;
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        // Comparing the remaining length, rather than offset plus count, keeps the check free of
        // int overflow.
        if (count < 0 || data.Length - offset < count)
            throw new ProtocolException(ProtocolError.MalformedPayload);

        var result = data.Slice(offset, count);
        offset += count;
        return result;
    }
}
