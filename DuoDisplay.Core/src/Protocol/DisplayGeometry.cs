namespace DuoDisplay.Core.Protocol;

/// <summary>
/// 아이폰 화면의 픽셀과 배율로 가상 화면의 포인트 크기를 정한다.
/// 기준 변이 최소 포인트에 못 미치면 비율을 지킨 채 최소 포인트까지 끌어올린다.
/// </summary>
public static class DisplayGeometry
{
    public const int BackingScale = 2;
    public const int RefreshRate = 120;
    public const int MinPixels = 2;
    public const int MaxPixels = 8192;
    public const double MinPhoneScale = 1;
    public const double MaxPhoneScale = 4;
    public const int MinimumLongSidePoints = 800;
    public const int MinimumShortSidePoints = 525;

    public static DisplayPlan? Plan(PixelSize size, double scale)
    {
        if (!InPixelRange(size.Width) || !InPixelRange(size.Height)) return null;
        // Written negated so that NaN fails both tests.
        if (!(scale >= MinPhoneScale) || !(scale <= MaxPhoneScale)) return null;

        var longSide = Math.Max(size.Width, size.Height);
        var shortSide = Math.Min(size.Width, size.Height);

        int baseSide;
        int minimum;
        // 화면이 최소 비율보다 납작하면 짧은 변이, 아니면 긴 변이 기준이 된다.
        if ((long)MinimumLongSidePoints * shortSide < (long)MinimumShortSidePoints * longSide)
        {
            baseSide = shortSide;
            minimum = MinimumShortSidePoints;
        }
        else
        {
            baseSide = longSide;
            minimum = MinimumLongSidePoints;
        }

        // For example, 1170x2532 at scale 3 takes the short side; 390 points is under 525, so it
        // is raised.
        var needsRaise = baseSide / scale < minimum;

        // A raised side scales by minimum/baseSide, giving 525x1136 for that example; otherwise
        // pixels are divided by scale and truncated.
        int Points(int pixels) => needsRaise
            ? (int)((long)pixels * minimum / baseSide)
            : (int)(pixels / scale);

        var plan = new DisplayPlan(Points(size.Width), Points(size.Height));
        if (plan.PointWidth < 1 || plan.PointHeight < 1) return null;
        return plan;
    }

    private static bool InPixelRange(int value) => value >= MinPixels && value <= MaxPixels;
}
