using DuoDisplay.Core.Protocol;

namespace DuoDisplay.Core.Cursor;

/// <summary>
/// The protocol sends the pointer as a position inside the captured display, not as a Windows
/// point.
/// </summary>
public static class CursorGeometry
{
    /// <summary>
    /// Where a point sits inside a display rect, normalized 0...1. Hidden is what the phone
    /// expects for "the pointer is somewhere else".
    /// </summary>
    public static Message.Cursor Position(int pointX, int pointY, int left, int top, int width, int height)
    {
        // Also guards the divisions below against zero.
        if (width <= 0 || height <= 0)
            return Message.Cursor.Hidden;
        // Right and bottom edges are exclusive, so a visible position is always in [0, 1).
        if (pointX < left || pointY < top || pointX >= left + width || pointY >= top + height)
            return Message.Cursor.Hidden;

        // The point and the rect must share one coordinate space. Point 2880 in a rect at left
        // 1920 with width 1920 gives 0.5.
        return new Message.Cursor((double)(pointX - left) / width, (double)(pointY - top) / height, true);
    }
}
