namespace DuoDisplay.Core.Display;

/// <summary>
/// Windows DPI steps.
/// </summary>
public static class DpiScale
{
    /// <summary>The percentages Windows actually offers in Settings.</summary>
    public static readonly int[] Steps = [100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500];

    /// <summary>
    /// The setting change that moves the display to <paramref name="targetPercent"/>, or null
    /// when that percentage is not a Windows step or lies outside the available range.
    /// </summary>
    public static int? RelativeStep(int targetPercent, int minRelative, int maxRelative)
    {
        // Relative values count Windows steps from the current default. minRelative is where 100%
        // sits.
        var index = Array.IndexOf(Steps, targetPercent);
        // 100% is the lowest step, so its relative position cannot be above 0.
        if (index < 0 || minRelative > 0)
            return null;

        // With minRelative -2, relative 0 is 150%, and a target of 200% (index 4) gives +2.
        var relative = index + minRelative;
        return relative < minRelative || relative > maxRelative ? null : relative;
    }

    public static int? CurrentPercent(int minRelative, int currentRelative)
    {
        var index = -minRelative + currentRelative;
        // Inverse of RelativeStep. With (-2, 2) the index is 4, so the result is 200.
        return index < 0 || index >= Steps.Length ? null : Steps[index];
    }
}
