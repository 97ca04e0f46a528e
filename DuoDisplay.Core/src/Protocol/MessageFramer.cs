/*
 * Converts Message values to and from their wire form: a four-byte length, one kind byte, then a
 * payload laid out per kind. The length counts the kind byte plus the payload, so a payload-free
 * message has length 1. Encode wraps EncodePayload. Decode parses only a payload whose kind the
 * caller has already split off, as MessageDecoder does, and it fails unless every payload byte is
 * consumed. Sizes are clamped when written and capped at int.MaxValue when read.
 */
namespace DuoDisplay.Core.Protocol;

/// <summary>Whole-message reader/writer for the control and video channels.</summary>
public static class MessageFramer
{
    /// <summary>
    /// 16 MiB, which is 16,777,216 bytes; MessageDecoder uses this as its default cap on a frame's
    /// declared length.
    /// </summary>
    public const int DefaultMaxFrameLength = 16 * 1024 * 1024;

    internal const int HeaderLength = 4;

    public static byte[] Encode(Message message)
    {
        var payload = EncodePayload(message);
        var writer = new ByteWriter();
        // The +1 accounts for the kind byte: a Ping with its 8-byte payload gets length 9, which
        // is 13 bytes on the wire.
        writer.U32((uint)(payload.Length + 1));
        writer.U8((byte)message.Kind);
        writer.Bytes(payload);
        return writer.ToArray();
    }

    internal static byte[] EncodePayload(Message message)
    {
        var w = new ByteWriter();
        switch (message)
        {
            case Message.Hello h:
                w.U16(ByteWriter.ClampU16(h.Version));
                WriteSize(w, h.PixelSize);
                w.F64(h.Scale);
                break;
            // These two kinds have an empty payload, so the decoder returns their shared Instance
            // without reading anything.
            case Message.Accept:
            case Message.RequestKeyframe:
                break;
            case Message.Reject r:
                w.U8((byte)r.Reason);
                w.U16(ByteWriter.ClampU16(r.ServerVersion));
                break;
            case Message.Resize rz:
                WriteSize(w, rz.Size);
                break;
            case Message.VideoFormat vf:
                // The set count travels in one byte, so sets beyond the 255th are dropped without
                // notice.
                var sets = vf.ParameterSets.Take(byte.MaxValue).ToList();
                w.U8((byte)vf.Codec);
                w.U8((byte)sets.Count);
                sets.ForEach(set => w.LengthPrefixed(set));
                break;
            case Message.VideoFrame vf:
                w.U64(vf.PresentationTimeMicros);
                w.U8(vf.IsKeyframe ? (byte)1 : (byte)0);
                // Frame data runs to the end of the payload with no length prefix; the decoder
                // takes it with Rest.
                w.Bytes(vf.Data);
                break;
            case Message.Ping p:
                w.U64(p.PhoneMicros);
                break;
            case Message.Pong p:
                w.U64(p.PhoneMicros);
                w.U64(p.HostMicros);
                break;
            case Message.Cursor c:
                w.F64(c.X);
                w.F64(c.Y);
                w.U8(c.Visible ? (byte)1 : (byte)0);
                break;
            case Message.CursorImage ci:
                // The PNG runs to the end of the payload, so it has no length prefix of its own.
                w.F64(ci.WidthFraction);
                w.F64(ci.HeightFraction);
                w.F64(ci.HotspotX);
                w.F64(ci.HotspotY);
                w.Bytes(ci.Png);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(message));
        }
        return w.ToArray();
    }

    internal static Message Decode(MessageKind kind, ReadOnlySpan<byte> payload)
    {
        var r = new ByteReader(payload);
        // C# evaluates constructor arguments left to right, so the order of the reads here must
        // match the field order that EncodePayload writes. A VideoFrame's flag is true when its
        // low bit is set, while a Cursor's flag is true only when the byte is exactly 1.
        Message message = kind switch
        {
            MessageKind.Hello => new Message.Hello(r.U16(), ReadSize(ref r), r.F64()),
            MessageKind.Accept => Message.Accept.Instance,
            MessageKind.Reject => new Message.Reject(ReadReason(ref r), r.U16()),
            MessageKind.Resize => new Message.Resize(ReadSize(ref r)),
            MessageKind.RequestKeyframe => Message.RequestKeyframe.Instance,
            MessageKind.VideoFormat => ReadVideoFormat(ref r),
            MessageKind.VideoFrame => new Message.VideoFrame(r.U64(), (r.U8() & 1) == 1, r.Rest()),
            MessageKind.Ping => new Message.Ping(r.U64()),
            MessageKind.Pong => new Message.Pong(r.U64(), r.U64()),
            MessageKind.Cursor => new Message.Cursor(r.F64(), r.F64(), r.U8() == 1),
            MessageKind.CursorImage => ReadCursorImage(ref r),
            _ => throw new ProtocolException(ProtocolError.UnknownMessageType),
        };
        // Trailing bytes mean sender/receiver disagree about the layout; never guess.
        if (!r.IsAtEnd)
            throw new ProtocolException(ProtocolError.MalformedPayload);
        return message;
    }

    private static void WriteSize(ByteWriter w, PixelSize size)
    {
        w.U32(ByteWriter.ClampU32(size.Width));
        w.U32(ByteWriter.ClampU32(size.Height));
    }

    /// <summary>
    /// A value above int.MaxValue becomes int.MaxValue rather than wrapping to a negative size.
    /// </summary>
    private static PixelSize ReadSize(ref ByteReader r)
        => new(
            (int)Math.Min(r.U32(), int.MaxValue),
            (int)Math.Min(r.U32(), int.MaxValue));

    private static RejectionReason ReadReason(ref ByteReader r)
    {
        var raw = r.U8();
        if (!Enum.IsDefined(typeof(RejectionReason), raw))
            throw new ProtocolException(ProtocolError.MalformedPayload);
        return (RejectionReason)raw;
    }

    private static Message.VideoFormat ReadVideoFormat(ref ByteReader r)
    {
        var codec = r.U8();
        if (!Enum.IsDefined(typeof(VideoCodec), codec))
            throw new ProtocolException(ProtocolError.MalformedPayload);
        // Up to 255 sets follow, each read as its own length-prefixed block.
        var count = r.U8();
        var sets = new List<byte[]>(count);
        for (var i = 0; i < count; i++)
            sets.Add(r.LengthPrefixed());
        return new Message.VideoFormat((VideoCodec)codec, sets);
    }

    private static Message.CursorImage ReadCursorImage(ref ByteReader r)
    {
        // Normalized against the whole screen, so the phone draws it with no knowledge of
        // display pixels, resolution changes, or who is rendering which portion of the screen.
        var widthFraction = r.F64();
        var heightFraction = r.F64();
        var hotspotX = r.F64();
        var hotspotY = r.F64();
        // The PNG is whatever bytes follow the four doubles.
        return new Message.CursorImage(r.Rest(), widthFraction, heightFraction, hotspotX, hotspotY);
    }
}
