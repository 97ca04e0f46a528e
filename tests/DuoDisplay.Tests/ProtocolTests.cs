/*
 * Round-trips one sample of each message kind through MessageFramer and MessageDecoder, and checks
 * the decoder's error for each kind of bad frame. It also checks Handshake and SessionCore against
 * a phone's Hello. The session tests drive one SessionCore through a sequence of messages, so each
 * step depends on the state the earlier steps left.
 */
using DuoDisplay.Core.Protocol;
using DuoDisplay.Core.Session;

namespace DuoDisplay.Tests;

public class ProtocolTests
{
    private static readonly Message[] Samples =
    [
        new Message.Hello(3, new PixelSize(1170, 2532), 3),
        Message.Accept.Instance,
        new Message.Reject(RejectionReason.InvalidSize, 3),
        new Message.Resize(new PixelSize(2532, 1170)),
        Message.RequestKeyframe.Instance,
        new Message.VideoFormat(VideoCodec.Hevc, [[1, 2], [3]]),
        new Message.VideoFrame(42, true, [9, 8, 7]),
        new Message.Ping(5),
        new Message.Pong(5, 6),
        new Message.Cursor(0.25, 0.5, true),
        new Message.CursorImage([1, 2, 3], 0.1, 0.2, 0.3, 0.4),
    ];

    /// <summary>
    /// Records that hold byte arrays compare those arrays by reference. The arrays are therefore
    /// blanked for the record comparison and then compared by content.
    /// </summary>
    private static void AssertSame(Message expected, Message actual)
    {
        switch (expected)
        {
            case Message.VideoFormat f:
                var g = Assert.IsType<Message.VideoFormat>(actual);
                Assert.Equal(f.Codec, g.Codec);
                Assert.Equal(f.ParameterSets, g.ParameterSets);
                break;
            case Message.VideoFrame f:
                var v = Assert.IsType<Message.VideoFrame>(actual);
                Assert.Equal(f with { Data = [] }, v with { Data = [] });
                Assert.Equal(f.Data, v.Data);
                break;
            case Message.CursorImage c:
                var i = Assert.IsType<Message.CursorImage>(actual);
                Assert.Equal(c with { Png = [] }, i with { Png = [] });
                Assert.Equal(c.Png, i.Png);
                break;
            default:
                Assert.Equal(expected, actual);
                break;
        }
    }

    [Fact]
    public void EveryKindRoundTripsWholeSplitAndBatched()
    {
        // Every message is framed and concatenated into one byte stream, which is decoded twice.
        // First it goes in whole with one Append, then in 3-byte slices, so the decoder must hold
        // back a frame that is split across calls until it is complete.
        var stream = Samples.SelectMany(MessageFramer.Encode).ToArray();

        var batched = new MessageDecoder().Append(stream);
        Assert.Equal(Samples.Length, batched.Count);
        for (var i = 0; i < Samples.Length; i++) AssertSame(Samples[i], batched[i]);

        var decoder = new MessageDecoder();
        var split = new List<Message>();
        for (var i = 0; i < stream.Length; i += 3)
            split.AddRange(decoder.Append(stream.AsSpan(i, Math.Min(3, stream.Length - i))));
        Assert.Equal(Samples.Length, split.Count);
        for (var i = 0; i < Samples.Length; i++) AssertSame(Samples[i], split[i]);
    }

    /// <summary>
    /// Each frame is a 4-byte big-endian length followed by the payload, whose first byte is the
    /// type. A decoder made with 64 refuses a declared length of 65 and a length of 0.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0, 0, 0, 0 }, ProtocolError.EmptyFrame)]
    [InlineData(new byte[] { 0, 0, 0, 65 }, ProtocolError.FrameTooLarge)]
    [InlineData(new byte[] { 0, 0, 0, 1, 99 }, ProtocolError.UnknownMessageType)]
    [InlineData(new byte[] { 0, 0, 0, 2, 2, 0 }, ProtocolError.MalformedPayload)]        // Accept with a trailing byte
    [InlineData(new byte[] { 0, 0, 0, 2, 8, 0 }, ProtocolError.MalformedPayload)]        // Ping missing bytes
    [InlineData(new byte[] { 0, 0, 0, 4, 3, 9, 0, 3 }, ProtocolError.MalformedPayload)]  // unknown rejection reason
    [InlineData(new byte[] { 0, 0, 0, 3, 6, 7, 0 }, ProtocolError.MalformedPayload)]     // unknown codec
    public void DecoderRefusesBadFrames(byte[] bytes, ProtocolError error)
    {
        var ex = Assert.Throws<ProtocolException>(() => new MessageDecoder(64).Append(bytes));
        Assert.Equal(error, ex.Error);
    }

    [Fact]
    public void HandshakeAcceptsAPhoneAndRejectsBadHellos()
    {
        var accepted = Assert.IsType<Handshake.Result.Accepted>(Handshake.Evaluate(new Message.Hello(3, new PixelSize(1170, 2532), 3)));
        // The plan's pixel size is each plan dimension doubled, so 525×1136 gives 1050×2272.
        Assert.Equal(new DisplayPlan(525, 1136), accepted.Plan);
        Assert.Equal(new PixelSize(1050, 2272), accepted.Plan.PixelSize);

        Assert.Equal(new Message.Reject(RejectionReason.VersionMismatch, 3),
            Assert.IsType<Handshake.Result.Rejected>(Handshake.Evaluate(new Message.Hello(2, new PixelSize(1170, 2532), 3))).Rejection);
        // A width that is too narrow, a height that is too tall, scale 5 and a NaN scale all count
        // as an invalid size.
        foreach (var (size, scale) in new[] { (new PixelSize(1, 2532), 3.0), (new PixelSize(1170, 9000), 3.0), (new PixelSize(1170, 2532), 5.0), (new PixelSize(1170, 2532), double.NaN) })
            Assert.Equal(RejectionReason.InvalidSize,
                Assert.IsType<Handshake.Result.Rejected>(Handshake.Evaluate(new Message.Hello(3, size, scale))).Rejection.Reason);
    }

    private static readonly Message.Hello Hello = new(3, new PixelSize(1170, 2532), 3);

    [Fact]
    public void SessionAcceptsThenAnswersPingResizeAndKeyframe()
    {
        // The clock delegate supplies the Pong's second value, so Ping 5 is answered with Pong(5,
        // 77).
        var core = new SessionCore(() => 77);
        var plan = new DisplayPlan(525, 1136);
        Assert.Equal(new SessionAction[] { new SessionAction.Send(Message.Accept.Instance), new SessionAction.StartStreaming(plan) }, core.Handle(Hello));
        Assert.Equal(new SessionAction.Send(new Message.Pong(5, 77)), Assert.Single(core.Handle(new Message.Ping(5))));
        // A resize to the current orientation yields nothing, and turning to landscape swaps the
        // plan to 1136×525. A 1×1 size ends the session, and after that a Ping gets no answer.
        Assert.Empty(core.Handle(new Message.Resize(new PixelSize(1170, 2532))));
        Assert.Equal(new SessionAction.Reconfigure(new DisplayPlan(1136, 525)), Assert.Single(core.Handle(new Message.Resize(new PixelSize(2532, 1170)))));
        Assert.IsType<SessionAction.RequestKeyframe>(Assert.Single(core.Handle(Message.RequestKeyframe.Instance)));
        Assert.IsType<SessionAction.End>(Assert.Single(core.Handle(new Message.Resize(new PixelSize(1, 1)))));
        Assert.Empty(core.Handle(new Message.Ping(6)));
    }

    [Fact]
    public void SessionEndsOnOutOfOrderMessagesAndRejections()
    {
        // A Ping before any Hello ends the session, and so does a second Hello.
        Assert.IsType<SessionAction.End>(Assert.Single(new SessionCore(() => 0).Handle(new Message.Ping(1))));

        var twice = new SessionCore(() => 0);
        twice.Handle(Hello);
        Assert.IsType<SessionAction.End>(Assert.Single(twice.Handle(Hello)));

        // A version-2 Hello ends the session, and the End carries the VersionMismatch Reject as
        // its final message.
        var end = Assert.IsType<SessionAction.End>(Assert.Single(new SessionCore(() => 0).Handle(Hello with { Version = 2 })));
        Assert.Equal(new Message.Reject(RejectionReason.VersionMismatch, 3), end.FinalMessage);
    }
}
