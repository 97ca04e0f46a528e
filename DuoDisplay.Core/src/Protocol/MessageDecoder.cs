namespace DuoDisplay.Core.Protocol;

/// <summary>
/// Incremental decoder. Bytes accumulate until at least one whole message is available, so
/// transport chunk boundaries never change what is parsed.
/// </summary>
public sealed class MessageDecoder
{
    // Reused across every call, so the remaining bytes are not copied into a new buffer after
    // every message.
    private byte[] buffer = new byte[4096];
    /// <summary>
    /// Bytes from start up to end are received but not yet consumed.
    /// </summary>
    private int start = 0, end = 0;

    /// <summary>
    /// The limit covers the kind byte and payload, not the 4-byte header.
    /// </summary>
    public MessageDecoder(
        int maxFrameLength = MessageFramer.DefaultMaxFrameLength
    ) => this.MaxFrameLength = maxFrameLength;

    public int MaxFrameLength { get; }

    /// <summary>
    /// Returns the messages completed by this chunk, possibly none.
    /// </summary>
    public IReadOnlyList<Message> Append(ReadOnlySpan<byte> chunk)
    {
        // Must run before the copy so the chunk fits after end.
        Reserve(chunk.Length);

        chunk.CopyTo(buffer.AsSpan(end));
        end += chunk.Length;

        var messages = new List<Message>();
        while (end - start >= MessageFramer.HeaderLength)
        {
            var header = new ByteReader(buffer.AsSpan(start, MessageFramer.HeaderLength));
            var length = header.U32();
            // The kind byte alone takes one byte, so a length of 0 cannot hold a message.
            if (length < 1)
                throw new ProtocolException(ProtocolError.EmptyFrame);
            // Checked before waiting for the body, so an oversized length fails at once. It also
            // keeps the int casts below in range.
            if (length > MaxFrameLength)
                throw new ProtocolException(ProtocolError.FrameTooLarge);

            // If the whole message is not here yet, leave it in the buffer, header included,
            // for the next call.
            var headerAt = start + MessageFramer.HeaderLength;
            if (end - headerAt < length)
                break;

            var rawKind = buffer[headerAt];
            if (!Enum.IsDefined(typeof(MessageKind), rawKind))
                throw new ProtocolException(ProtocolError.UnknownMessageType);

            // Length minus the kind byte.
            var payload = buffer.AsSpan(headerAt + 1, (int)length - 1);
            messages.Add(MessageFramer.Decode((MessageKind)rawKind, payload));

            // The next header starts right after this message.
            start = headerAt + (int)length;
        }

        // Anything unconsumed is a partial message - it stays in the buffer for the next call.
        // When all complete messages have been consumed the buffer is empty.
        if (start == end)
            start = end = 0;

        return messages;
    }

    // Makes room for `extra` more bytes, compacting in place before growing the buffer.
    private void Reserve(int extra)
    {
        if (buffer.Length - end >= extra)
            return;

        var used = end - start;
        // Compacts in place when that is enough. Otherwise it grows to at least double: 4096 bytes
        // with 100 used and a 5000-byte chunk becomes 8192.
        var target = used + extra <= buffer.Length ? buffer : new byte[Math.Max(buffer.Length * 2, used + extra)];
        // Array.Copy copes with overlap when the source and target are the same array.
        Array.Copy(buffer, start, target, 0, used);
        buffer = target;
        start = 0;
        end = used;
    }
}
