/*
 * Pins down three pure rules: mapping a display scale percent to a step and back, squeezing a
 * computer name into one Bonjour label, and deciding when a new phone link replaces the current
 * one.
 */
using DuoDisplay.Core.Display;
using DuoDisplay.Core.Net;
using DuoDisplay.Core.Protocol;

namespace DuoDisplay.Tests;

public class RulesTests
{
    [Fact]
    public void DpiStepsRelativeToTheDefault()
    {
        Assert.Equal(2, DpiScale.RelativeStep(200, -2, 3));
        Assert.Equal(0, DpiScale.RelativeStep(100, 0, 3));
        Assert.Null(DpiScale.RelativeStep(200, -2, 1));   // beyond the maximum
        Assert.Null(DpiScale.RelativeStep(110, -2, 3));   // not a step
        Assert.Null(DpiScale.RelativeStep(200, 1, 3));    // 100 % cannot sit above 0
        Assert.Equal(200, DpiScale.CurrentPercent(-2, 2));
        Assert.Equal(100, DpiScale.CurrentPercent(-1, -1));
        Assert.Null(DpiScale.CurrentPercent(-2, -3));
        Assert.Null(DpiScale.CurrentPercent(0, 12));
    }

    [Fact]
    public void BonjourNameIsASingleShortLabel()
    {
        // Dots become spaces and the ends are trimmed; a name with nothing left falls back to a
        // fixed default.
        Assert.Equal("my pc local", BonjourName.Sanitize(" my.pc.local "));
        Assert.Equal("Windows PC", BonjourName.Sanitize(" . "));
        Assert.Equal(63, BonjourName.Sanitize(new string('a', 70)).Length);
        // The cap counts UTF-8 bytes, not characters: each Hangul syllable takes three bytes, so
        // 21 of them fill the 63-byte limit of a DNS label.
        Assert.Equal(21, BonjourName.Sanitize(new string('가', 30)).Length);   // three bytes each
    }

    [Fact]
    public void OnlyUsbReplacesWifi()
    {
        Assert.True(TransportPolicy.ShouldReplace(null, Transport.Wifi));
        Assert.True(TransportPolicy.ShouldReplace(Transport.Wifi, Transport.Usb));
        Assert.False(TransportPolicy.ShouldReplace(Transport.Usb, Transport.Wifi));
        Assert.False(TransportPolicy.ShouldReplace(Transport.Wifi, Transport.Wifi));
        Assert.False(TransportPolicy.ShouldReplace(Transport.Usb, Transport.Usb));
    }
}
