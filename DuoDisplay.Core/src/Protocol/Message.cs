/*
 * Defines every wire message as a nested sealed record under one abstract record. Each subtype
 * overrides Kind with its own MessageKind constant, so code can identify a message by that tag
 * without type tests. Records compare by value, so messages built from equal fields are equal,
 * except where fields are arrays or lists.
 */
namespace DuoDisplay.Core.Protocol;

/// <summary>
/// Wire messages exchanged between the host and the phone client.
/// </summary>
public abstract record Message
{
    /// <summary>
    /// The tag for the concrete subtype. Each nested record returns a different fixed MessageKind.
    /// </summary>
    public abstract MessageKind Kind { get; }

    // ---- Greeting & control (client → host except Accept/Reject) ----

    public sealed record Hello(int Version, PixelSize PixelSize, double Scale) : Message
    {
        public override MessageKind Kind => MessageKind.Hello;
    }

    public sealed record Accept : Message
    {
        /// <summary>
        /// Accept has no fields, so all instances are equal. This shared instance saves allocating
        /// a new one each time.
        /// </summary>
        public static readonly Accept Instance = new();
        public override MessageKind Kind => MessageKind.Accept;
    }

    public sealed record Reject(RejectionReason Reason, int ServerVersion) : Message
    {
        public override MessageKind Kind => MessageKind.Reject;
    }

    public sealed record Resize(PixelSize Size) : Message
    {
        public override MessageKind Kind => MessageKind.Resize;
    }

    public sealed record RequestKeyframe : Message
    {
        public static readonly RequestKeyframe Instance = new();
        public override MessageKind Kind => MessageKind.RequestKeyframe;
    }

    // ---- Stream payload ----

    /// <summary>Codec configuration (any codec).</summary>
    public sealed record VideoFormat(VideoCodec Codec, IReadOnlyList<byte[]> ParameterSets) : Message
    {
        /// <summary>
        /// Record equality compares ParameterSets and its byte arrays by reference. Two formats
        /// built with identical bytes in separate arrays are therefore not Equal.
        /// </summary>
        public override MessageKind Kind => MessageKind.VideoFormat;
    }

    /// <summary>One encoded picture.</summary>
    public sealed record VideoFrame(ulong PresentationTimeMicros, bool IsKeyframe, byte[] Data) : Message
    {
        public override MessageKind Kind => MessageKind.VideoFrame;
    }

    // ---- Keepalive & cursor ----

    public sealed record Ping(ulong PhoneMicros) : Message
    {
        public override MessageKind Kind => MessageKind.Ping;
    }

    /// <summary>
    /// Carries the phone timestamp from a Ping together with a host timestamp in microseconds.
    /// </summary>
    public sealed record Pong(ulong PhoneMicros, ulong HostMicros) : Message
    {
        public override MessageKind Kind => MessageKind.Pong;
    }

    public sealed record Cursor(double X, double Y, bool Visible) : Message
    {
        /// <summary>
        /// A ready-made hidden cursor at position 0,0 with Visible set to false.
        /// </summary>
        public static readonly Cursor Hidden = new(0, 0, false);
        public override MessageKind Kind => MessageKind.Cursor;
    }

    /// <summary>The cursor sprite, PNG-encoded.</summary>
    public sealed record CursorImage(
        byte[] Png,
        double WidthFraction,
        double HeightFraction,
        double HotspotX,
        double HotspotY) : Message
    {
        public override MessageKind Kind => MessageKind.CursorImage;
    }
}
