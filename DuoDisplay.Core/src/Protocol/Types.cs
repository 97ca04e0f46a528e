/*
 * Shared protocol value types: a width-and-height pair, and an exception that carries a protocol
 * error.
 */
namespace DuoDisplay.Core.Protocol;

public readonly record struct PixelSize(int Width, int Height)
{
    public override string ToString() => $"{Width} x {Height}";
}

/// <summary>
/// The error's string form becomes the exception message.
/// </summary>
public sealed class ProtocolException(ProtocolError error) : Exception(error.ToString())
{
    public ProtocolError Error { get; } = error;
}
