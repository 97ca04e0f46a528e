// Stand-in for Apple Mobile Device Service (part of Apple Devices on Windows), which can't be had
// here. It speaks usbmux on 127.0.0.1:27015 with one phone attached over USB; a Connect to port P
// on that phone is relayed to 127.0.0.1:P on this machine, where a stand-in phone listens.
using System.Net;
using System.Net.Sockets;
using DuoDisplay.Core.Usb;

namespace AppleMobileDevice;

public sealed class AppleMobileDeviceService : IDisposable
{
    public const int DeviceId = 1;
    private const int ConnectionRefused = 3;

    private readonly TcpListener listener = new(IPAddress.Loopback, Usbmux.ServicePort);
    private readonly CancellationTokenSource cancel = new();

    public void Start()
    {
        listener.Start();
        _ = AcceptLoop();
    }

    public void Dispose()
    {
        cancel.Cancel();
        listener.Stop();
    }

    private async Task AcceptLoop()
    {
        while (!cancel.IsCancellationRequested)
        {
            Socket client;
            try
            {
                client = await listener.AcceptSocketAsync(cancel.Token);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or OperationCanceledException)
            {
                return;
            }
            _ = Serve(client);
        }
    }

    private async Task Serve(Socket client)
    {
        var token = cancel.Token;
        await using var stream = new NetworkStream(client, ownsSocket: true);
        try
        {
            while (await Usbmux.ReadAsync(stream, token) is { } request)
            {
                // Only Listen and Connect get an answer. Any other request is read and left
                // unanswered, including ListDevices, which the real service answers with its
                // device list.
                switch (request.Text("MessageType"))
                {
                    case "Listen":
                        await Reply(stream, 0, token);
                        // The Attached message carries only three properties, fewer than the real
                        // service reports. No Detached message ever follows, while the real
                        // service reports devices as they come and go.
                        await stream.WriteAsync(Usbmux.Encode(new()
                        {
                            ["MessageType"] = "Attached",
                            ["DeviceID"] = DeviceId,
                            ["Properties"] = new Dictionary<string, object>
                            {
                                ["ConnectionType"] = "USB",
                                ["DeviceID"] = DeviceId,
                                ["SerialNumber"] = "00000000-STANDIN",
                            },
                        }, 0), token);
                        break;
                    case "Connect":
                        // The port comes in network byte order.
                        var port = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness((ushort)(request.Number("PortNumber") ?? 0));
                        var phone = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        try
                        {
                            await phone.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), token);
                        }
                        catch (SocketException)
                        {
                            phone.Dispose();
                            await Reply(stream, ConnectionRefused, token);
                            break;
                        }
                        await Reply(stream, 0, token);
                        await Relay(stream, new NetworkStream(phone, ownsSocket: true));
                        return;
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or InvalidDataException
                                      or System.Xml.XmlException or OperationCanceledException)
        {
            // 클라이언트가 떠났다.
        }
    }

    private static Task Reply(Stream stream, int number, CancellationToken token) =>
        stream.WriteAsync(Usbmux.Encode(new() { ["MessageType"] = "Result", ["Number"] = number }, 0), token).AsTask();

    // Copies both ways until either side closes.
    private async Task Relay(NetworkStream client, NetworkStream phone)
    {
        await using (phone)
        {
            await Task.WhenAny(Pump(client, phone), Pump(phone, client));
        }
    }

    private async Task Pump(Stream from, Stream to)
    {
        try
        {
            await from.CopyToAsync(to, cancel.Token);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }
}
