/*
 * An incoming transport replaces the current one only when there is none, or when USB arrives
 * while Wi-Fi is in use.
 */
namespace DuoDisplay.Core.Protocol;

public static class TransportPolicy
{
    public static bool ShouldReplace(Transport? current, Transport incoming) =>
        current is null || (current == Transport.Wifi && incoming == Transport.Usb);
}
