namespace DuoDisplay.Core.Protocol;

/// <summary>
/// 가상 화면의 포인트 크기. 픽셀 크기는 백킹 배율을 곱한 값이다.
/// </summary>
public readonly record struct DisplayPlan(int PointWidth, int PointHeight)
{
    /// <summary>
    /// For example, 525x1136 points give 1050x2272 pixels.
    /// </summary>
    public PixelSize PixelSize => new(PointWidth * DisplayGeometry.BackingScale, PointHeight * DisplayGeometry.BackingScale);
}
