using DuoDisplay.Core.Protocol;

namespace DuoDisplay.Core.Video;

/// <summary>Permission to encode one frame.</summary>
public sealed record EncodeTicket(bool ForceKeyframe);

/// <summary>
/// Keeps encoding within what the link delivers: at most two frames are in flight between
/// TryBeginEncode and SendCompleted, and the capture loop drops frames beyond that. The capture
/// thread, the encoder's event thread and the send loop call it at once.
/// </summary>
public sealed class FramePacer
{
    private const int MaxInFlight = 2;

    private readonly Lock gate = new();
    private int inFlight;
    private bool keyframeRequested;

    /// <summary>Null while two frames are in flight.</summary>
    public EncodeTicket? TryBeginEncode()
    {
        using (gate.EnterScope())
        {
            if (inFlight >= MaxInFlight) return null;
            inFlight++;
            var force = keyframeRequested;
            keyframeRequested = false;
            return new EncodeTicket(force);
        }
    }

    /// <summary>The next ticket forces a keyframe, once.</summary>
    public void RequestKeyframe()
    {
        using (gate.EnterScope()) keyframeRequested = true;
    }

    /// <summary>Frees one slot; never below zero.</summary>
    public void SendCompleted()
    {
        using (gate.EnterScope())
        {
            if (inFlight > 0) inFlight--;
        }
    }

    public void Reset()
    {
        using (gate.EnterScope())
        {
            inFlight = 0;
            keyframeRequested = false;
        }
    }

    /// <summary>
    /// The bytes to send: VideoFormat when the unit carries parameter sets, then the VideoFrame.
    /// </summary>
    public byte[] Package(EncodedAccessUnit unit, ulong ptsMicros)
    {
        var frame = MessageFramer.Encode(new Message.VideoFrame(ptsMicros, unit.IsKeyframe, unit.Data));
        if (unit.ParameterSets.Count == 0) return frame;
        return [.. MessageFramer.Encode(new Message.VideoFormat(VideoCodec.Hevc, unit.ParameterSets)), .. frame];
    }
}
