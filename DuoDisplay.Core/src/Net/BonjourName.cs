using System.Text;

namespace DuoDisplay.Core.Net;

/// <summary>
/// A DNS label is at most 63 bytes and cannot contain '.' - Windows and Mac names can violate
/// both, and a Bonjour registration with a dot in it is silently different after resolution.
/// </summary>
public static class BonjourName
{
    /// <summary>
    /// The name must not be null.
    /// </summary>
    public static string Sanitize(string name)
    {
        // Dots become spaces, and a name that is empty after trimming falls back to a fixed
        // default.
        var value = name.Replace('.', ' ').Trim();
        if (value.Length == 0) value = "Windows PC";

        // The limit is in UTF-8 bytes, not characters, so non-ASCII names are cut shorter. 70
        // ASCII characters end up as 63.
        while (Encoding.UTF8.GetByteCount(value) > 63)
            value = value[..^1];
        return value;
    }
}
