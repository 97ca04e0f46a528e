namespace DuoDisplay.Core.Protocol;

/// <summary>
/// The reason carried by ProtocolException when decoding stops.
/// </summary>
public enum ProtocolError
{
    EmptyFrame,
    FrameTooLarge,
    UnknownMessageType,
    MalformedPayload,
}

/// <summary>Only codec the protocol carries: HEVC/H.265.</summary>
public enum VideoCodec : byte
{
    /// <summary>
    /// The decoder refuses codec bytes not defined here, so each new codec needs a value.
    /// </summary>
    Hevc = 1,
}
