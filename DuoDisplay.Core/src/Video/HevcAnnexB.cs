namespace DuoDisplay.Core.Video;

/// <summary>
/// Splits an HEVC Annex B stream into the picture and its parameter sets.
/// </summary>
public static class HevcAnnexB
{
    private const int Vps = 32, Pps = 34;
    private const int FirstIrap = 16, LastIrap = 23;
    private static readonly byte[] StartCode = [0, 0, 0, 1];

    public static EncodedAccessUnit Convert(byte[] stream)
    {
        var data = new MemoryStream();
        var parameterSets = new List<byte[]>();
        var keyframe = false;
        foreach (var (start, length) in NalUnits(stream))
        {
            var type = (stream[start] >> 1) & 0x3F;
            if (type is >= Vps and <= Pps)
            {
                parameterSets.Add(stream.AsSpan(start, length).ToArray());
                continue;
            }
            keyframe |= type is >= FirstIrap and <= LastIrap;
            data.Write(StartCode);
            data.Write(stream, start, length);
        }
        return new EncodedAccessUnit(data.ToArray(), keyframe, parameterSets);
    }

    // Each unit runs from after a 00 00 01 to the next one; the zero that makes a start code four
    // bytes long, and trailing zero bytes, are not part of the unit.
    private static IEnumerable<(int Start, int Length)> NalUnits(byte[] stream)
    {
        var start = -1;
        for (var i = 0; i + 2 < stream.Length; i++)
        {
            if (stream[i] != 0 || stream[i + 1] != 0 || stream[i + 2] != 1) continue;
            if (start >= 0 && Trimmed(stream, start, i) is var end && end > start) yield return (start, end - start);
            start = i + 3;
            i += 2;
        }
        if (start >= 0 && Trimmed(stream, start, stream.Length) is var last && last > start) yield return (start, last - start);
    }

    private static int Trimmed(byte[] stream, int start, int end)
    {
        while (end > start && stream[end - 1] == 0) end--;
        return end;
    }
}
