namespace DuoDisplay.Core.Protocol;

/// <summary>Wire id of each message. Values are fixed - append new ones, never renumber.</summary>
public enum MessageKind : byte
{
    Hello = 1,
    Accept = 2,
    Reject = 3,
    Resize = 4,
    RequestKeyframe = 5,
    VideoFormat = 6,
    VideoFrame = 7,
    Ping = 8,
    Pong = 9,
    Cursor = 10,
    CursorImage = 11,
}

/// <summary>
/// Sent as one byte. The decoder rejects values not listed here with MalformedPayload.
/// </summary>
public enum RejectionReason : byte
{
    VersionMismatch = 1,
    InvalidSize = 2,
}
