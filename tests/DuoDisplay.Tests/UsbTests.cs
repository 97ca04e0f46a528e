/*
 * Runs a UsbConnector against an AppleMobileDeviceService that the test starts, with a TCP
 * listener on DuoProtocol.UsbPort at the phone side. It checks that the connector hands out one
 * tunnel per device through its callback, that bytes pass both ways, and that a new tunnel opens
 * once TunnelEnded is called; a second test starts the connector with no service running.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using AppleMobileDevice;
using DuoDisplay.Core.Protocol;
using DuoDisplay.Core.Usb;

namespace DuoDisplay.Tests;

// Fixed ports: the tests of this class run one after another.
public class UsbTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public void TunnelReachesThePhoneAndReopensAfterItEnds()
    {
        var phone = new TcpListener(IPAddress.Loopback, DuoProtocol.UsbPort);
        phone.Start();
        using var service = new AppleMobileDeviceService();
        service.Start();
        var tunnels = new BlockingCollection<(Socket Tunnel, int DeviceId)>();
        using var connector = new UsbConnector((tunnel, id) => tunnels.Add((tunnel, id)));
        try
        {
            connector.Start();
            Assert.True(tunnels.TryTake(out var first, Wait));
            Assert.True(connector.ServiceAvailable);
            Assert.Equal(AppleMobileDeviceService.DeviceId, first.DeviceId);
            using var app = phone.AcceptSocket();

            first.Tunnel.Send([1, 2, 3]);
            var buffer = new byte[3];
            app.ReceiveTimeout = first.Tunnel.ReceiveTimeout = 10_000;
            Assert.Equal(3, app.Receive(buffer));
            Assert.Equal(new byte[] { 1, 2, 3 }, buffer);
            app.Send([4, 5]);
            Assert.Equal(2, first.Tunnel.Receive(buffer));
            Assert.Equal(new byte[] { 4, 5 }, buffer[..2]);

            Assert.False(tunnels.TryTake(out _, TimeSpan.FromMilliseconds(300)));   // one at a time
            first.Tunnel.Dispose();
            connector.TunnelEnded(first.DeviceId);
            // No second tunnel came while the first was open; one arrives only after the first is
            // disposed and reported ended.
            Assert.True(tunnels.TryTake(out var second, Wait));
            second.Tunnel.Dispose();
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void WithoutTheServiceStartDoesNotThrow()
    {
        // The callback only disposes whatever tunnel it is given.
        using var connector = new UsbConnector((tunnel, _) => tunnel.Dispose());
        connector.Start();
        Thread.Sleep(500);
        // After half a second the connector reports the service as unavailable, and Start itself
        // returned without throwing.
        Assert.False(connector.ServiceAvailable);
    }
}
