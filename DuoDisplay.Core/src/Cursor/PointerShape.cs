namespace DuoDisplay.Core.Cursor;

/// <summary>Mirrors DXGI_OUTDUPL_POINTER_SHAPE_TYPE.</summary>
public enum PointerShapeType
{
    /// <summary>
    /// These numbers are the DXGI values, so keep them as they are.
    /// </summary>
    Monochrome = 1,
    Color = 2,
    MaskedColor = 4,
}

/// <summary>
/// One snapshot of the mouse pointer, owned by its receiver so it can outlive the capture that
/// produced it.
/// </summary>
public sealed record PointerShape(
    PointerShapeType Type,
    int Width,
    int Height,
    int Pitch,
    int HotspotX,
    int HotspotY,
    byte[] Buffer);
