namespace DuoDisplay.Core.Video;

/// <summary>
/// One encoder output: the picture's NAL units behind 4-byte start codes, and the VPS/SPS/PPS it
/// needs, raw and in stream order.
/// </summary>
public sealed record EncodedAccessUnit(byte[] Data, bool IsKeyframe, IReadOnlyList<byte[]> ParameterSets);
