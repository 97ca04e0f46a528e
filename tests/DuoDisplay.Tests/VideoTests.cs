/*
 * Checks the video path from encoder output to wire messages: HevcAnnexB.Convert parses a
 * start-code stream into a unit, FramePacer.Package frames it, and a MessageDecoder reads it back.
 * It also checks FramePacer's limit on encodes in flight, keyframe requests through
 * EncoderTickets, and HostClock's tick conversion.
 */
using System.Diagnostics;
using DuoDisplay.Core.Protocol;
using DuoDisplay.Core.Video;

namespace DuoDisplay.Tests;

public class VideoTests
{
    [Fact]
    public void EncoderOutputReachesThePhoneAsFormatAndKeyframe()
    {
        byte[] vps = [0x40, 0x01, 0x0C], sps = [0x42, 0x01, 0x01], pps = [0x44, 0x01, 0xC1], idr = [0x26, 0x01, 0xAF, 0x00, 0x03];
        // Mixes four- and three-byte start codes and ends with a zero byte, which the output frame
        // must not keep.
        byte[] stream = [0, 0, 0, 1, .. vps, 0, 0, 0, 1, .. sps, 0, 0, 1, .. pps, 0, 0, 0, 1, .. idr, 0];

        var unit = HevcAnnexB.Convert(stream);
        var messages = new MessageDecoder().Append(new FramePacer().Package(unit, 1234));

        var format = Assert.IsType<Message.VideoFormat>(messages[0]);
        // Parameter sets come out without their start codes, in stream order, ahead of the
        // keyframe.
        Assert.Equal([vps, sps, pps], format.ParameterSets);
        var frame = Assert.IsType<Message.VideoFrame>(messages[1]);
        Assert.Equal((1234UL, true), (frame.PresentationTimeMicros, frame.IsKeyframe));
        Assert.Equal([0, 0, 0, 1, .. idr], frame.Data);
    }

    [Fact]
    public void NonKeyframeGoesOutWithoutFormat()
    {
        var unit = HevcAnnexB.Convert([0, 0, 1, 0x02, 0x01, 0xD0]);   // TRAIL_R
        var frame = Assert.IsType<Message.VideoFrame>(Assert.Single(new MessageDecoder().Append(new FramePacer().Package(unit, 5))));
        Assert.False(frame.IsKeyframe);
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x02, 0x01, 0xD0 }, frame.Data);
    }

    [Fact]
    public void TwoFramesInFlightAtMost()
    {
        var pacer = new FramePacer();
        Assert.NotNull(pacer.TryBeginEncode());
        Assert.NotNull(pacer.TryBeginEncode());
        Assert.Null(pacer.TryBeginEncode());
        pacer.SendCompleted();
        Assert.NotNull(pacer.TryBeginEncode());
        pacer.Reset();
        // Had the count gone below zero, three tickets would follow instead of two.
        pacer.SendCompleted();   // never below zero
        Assert.NotNull(pacer.TryBeginEncode());
        Assert.NotNull(pacer.TryBeginEncode());
        Assert.Null(pacer.TryBeginEncode());
    }

    [Fact]
    public void KeyframeRequestForcesExactlyOneTicketAndSurvivesARefusal()
    {
        var pacer = new FramePacer();
        var tickets = new EncoderTickets(pacer);
        pacer.RequestKeyframe();
        var forced = pacer.TryBeginEncode()!;
        Assert.True(forced.ForceKeyframe);
        var plain = pacer.TryBeginEncode()!;
        Assert.False(plain.ForceKeyframe);

        tickets.Submitted(forced, accepted: false);   // slot back, keyframe asked again
        var again = pacer.TryBeginEncode();
        Assert.True(again!.ForceKeyframe);
        // Once the refused ticket's slot returns, the pacer holds plain and again, so a third
        // request gets null.
        Assert.Null(pacer.TryBeginEncode());
    }

    [Fact]
    public void HostClockDoesNotOverflowAfterWeeksOfUptime()
    {
        var fourWeeks = Stopwatch.Frequency * 60L * 60 * 24 * 28 + Stopwatch.Frequency / 2;
        // Twenty-eight days is 2,419,200 seconds; at a frequency of 10,000,000 that is about
        // 2.4e13 ticks, and those ticks times 1,000,000 would already pass long.MaxValue, about
        // 9.2e18.
        Assert.Equal(28UL * 24 * 60 * 60 * 1_000_000 + 500_000, HostClock.FromTicks(fourWeeks));
    }
}
