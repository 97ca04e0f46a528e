using System.Diagnostics;

namespace DuoDisplay.Core.Video;

/// <summary>
/// The host clock in microseconds, on the Stopwatch (QueryPerformanceCounter) time base that DXGI
/// stamps frames with.
/// </summary>
public static class HostClock
{
    public static ulong NowMicros() => FromTicks(Stopwatch.GetTimestamp());

    /// <summary>
    /// Whole seconds and the remainder are converted apart, so a machine that has been up for weeks
    /// does not overflow ticks x 1,000,000.
    /// </summary>
    public static ulong FromTicks(long ticks)
    {
        if (ticks <= 0) return 0;
        var frequency = Stopwatch.Frequency;
        return (ulong)(ticks / frequency) * 1_000_000UL + (ulong)(ticks % frequency * 1_000_000 / frequency);
    }
}
