/*
 * Turns dictionaries into usbmux plist messages and back again for the USB connector. Encode
 * builds the XML plist, puts the 16-byte header in front of it and returns one buffer that is
 * ready to write. ReadAsync reads the header, checks its length, reads the rest, and turns the
 * plist's top dictionary into nested dictionaries through FromElement. Text and Number let callers
 * pick typed values out without casts, and give null when the key is missing or its value has
 * another type.
 */
using System.Buffers.Binary;
using System.Text;
using System.Xml.Linq;

namespace DuoDisplay.Core.Usb;

/// <summary>
/// The usbmux wire format: a 16-byte little-endian header (length including the header, version
/// 1, message type 8 for a plist, tag), then an XML plist dictionary. Values are strings, integers
/// and nested dictionaries; any other plist value is read as its text.
/// </summary>
internal static class Usbmux
{
    public const int ServicePort = 27015;
    private const int HeaderLength = 16;
    /// <summary>
    /// A header that claims more than 1 MiB is refused before any buffer is allocated for it.
    /// </summary>
    private const int MaxMessageLength = 1024 * 1024;

    public static byte[] Encode(Dictionary<string, object> body, uint tag)
    {
        var xml = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null),
            new XElement("plist", new XAttribute("version", "1.0"), ToElement(body)));
        // The declaration is written out by hand because XDocument.ToString leaves it out;
        // GetBytes emits no byte-order mark.
        var payload = Encoding.UTF8.GetBytes(xml.Declaration + "\n" + xml);
        var message = new byte[HeaderLength + payload.Length];
        // The length field counts the header itself, so a 300-byte payload gives 316.
        BinaryPrimitives.WriteUInt32LittleEndian(message, (uint)message.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(8), 8);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(12), tag);
        payload.CopyTo(message, HeaderLength);
        return message;
    }

    /// <summary>The next message's dictionary, or null when the other side closed.</summary>
    public static async Task<Dictionary<string, object>?> ReadAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[HeaderLength];
        if (!await ReadFullyAsync(stream, header, token)) return null;
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length < HeaderLength || length > MaxMessageLength)
            throw new InvalidDataException($"usbmux length {length}");
        // Length was checked to be at least 16, so this never goes negative; exactly 16 gives an
        // empty payload, which XDocument.Parse rejects with an XmlException.
        var payload = new byte[length - HeaderLength];
        if (!await ReadFullyAsync(stream, payload, token)) return null;
        var plist = XDocument.Parse(Encoding.UTF8.GetString(payload)).Root?.Element("dict")
                    ?? throw new InvalidDataException("usbmux plist without a dictionary");
        return FromElement(plist);
    }

    /// <summary>
    /// Null both when the key is missing and when its value is not a string, such as an integer or
    /// a nested dictionary.
    /// </summary>
    public static string? Text(this Dictionary<string, object> body, string key) =>
        body.TryGetValue(key, out var value) ? value as string : null;

    /// <summary>
    /// Only integers stored as long count; an integer element whose text did not parse was stored
    /// as a string, so it gives null here.
    /// </summary>
    public static long? Number(this Dictionary<string, object> body, string key) =>
        body.TryGetValue(key, out var value) && value is long number ? number : null;

    private static async Task<bool> ReadFullyAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        try
        {
            // A stream that closes before the buffer fills raises EndOfStreamException, which
            // becomes false, so a close in the middle of a message reads like a clean close.
            await stream.ReadExactlyAsync(buffer, token);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    /// int and long become integer elements; any other value is written through its string form.
    /// </summary>
    private static XElement ToElement(object value) => value switch
    {
        Dictionary<string, object> dict => new XElement("dict",
            dict.SelectMany(pair => new[] { new XElement("key", pair.Key), ToElement(pair.Value) })),
        int or long => new XElement("integer", value),
        _ => new XElement("string", value),
    };

    private static Dictionary<string, object> FromElement(XElement dict)
    {
        var result = new Dictionary<string, object>();
        foreach (var key in dict.Elements("key"))
        {
            // A key's value is the element right after it; a key at the end with nothing after it
            // is skipped.
            if (key.ElementsAfterSelf().FirstOrDefault() is not { } value) continue;
            // A repeated key keeps the last value.
            result[key.Value] = value.Name.LocalName switch
            {
                "dict" => FromElement(value),
                "integer" when long.TryParse(value.Value, out var number) => number,
                _ => value.Value,
            };
        }
        return result;
    }
}
