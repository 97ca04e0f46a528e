namespace DuoDisplay.Core.Protocol;

/// <summary>Protocol constants shared with the clients.</summary>
public static class DuoProtocol
{
    /// <summary>
    /// Sent in Hello, and returned in Reject as the server version.
    /// </summary>
    public const int Version = 3;

    public const string DisplayName = "Double Display";
    /// <summary>
    /// The DNS-SD service type that clients browse for.
    /// </summary>
    public const string ServiceType = "_duodisplay._tcp";

    /// <summary>Fixed rather than OS-assigned, so the phone can hard-code one address per transport.</summary>
    public const ushort UsbPort = 47810;
}

/// <summary>
/// How the client reaches this host.
/// </summary>
public enum Transport
{
    /// <summary>
    /// Values are not written to the wire here.
    /// </summary>
    Wifi,
    Usb,
}
