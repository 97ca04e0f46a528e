using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using DuoDisplay.Core.Protocol;

namespace DuoDisplay.Core.Usb;

/// <summary>
/// Opens tunnels to the phone app over the USB cable through Apple Mobile Device Service
/// (usbmux on 127.0.0.1:27015). It listens for attached devices and, for each one on USB,
/// connects to <see cref="DuoProtocol.UsbPort"/> on the phone; each tunnel that opens is handed on
/// with its device id. Without the service it keeps trying in the background.
/// </summary>
public sealed class UsbConnector : IDisposable
{
    private static readonly TimeSpan ServiceRetry = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ConnectRetry = TimeSpan.FromSeconds(1);

    private readonly Action<Socket, int> onTunnel;
    private readonly CancellationTokenSource cancel = new();
    private readonly Lock gate = new();
    /// <summary>Attached USB devices; each one's semaphore is released when its tunnel ends.</summary>
    private readonly Dictionary<int, (CancellationTokenSource Detached, SemaphoreSlim TunnelEnded)> devices = new();
    private volatile bool serviceAvailable;

    public UsbConnector(Action<Socket, int> onTunnel)
    {
        this.onTunnel = onTunnel;
    }

    /// <summary>True while the connection to Apple Mobile Device Service is up.</summary>
    public bool ServiceAvailable => serviceAvailable;

    public void Start() => _ = Task.Run(ListenLoop);

    /// <summary>The tunnel handed over for this device is gone, so another may be opened.</summary>
    public void TunnelEnded(int deviceId)
    {
        using (gate.EnterScope())
        {
            if (devices.TryGetValue(deviceId, out var device) && device.TunnelEnded.CurrentCount == 0)
                device.TunnelEnded.Release();
        }
    }

    public void Dispose()
    {
        cancel.Cancel();
        ForgetDevices();
    }

    private async Task ListenLoop()
    {
        var token = cancel.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var service = await ConnectServiceAsync(token);
                using var stream = new NetworkStream(service);
                await stream.WriteAsync(Usbmux.Encode(Request("Listen"), 1), token);
                var result = await Usbmux.ReadAsync(stream, token);
                if (result?.Number("Number") == 0)
                {
                    serviceAvailable = true;
                    while (await Usbmux.ReadAsync(stream, token) is { } message)
                        OnServiceMessage(message);
                }
            }
            catch (Exception e) when (e is SocketException or IOException or InvalidDataException
                                          or System.Xml.XmlException or OperationCanceledException)
            {
                // 서비스가 없거나 끊겼다 — 잠시 뒤 다시 붙는다.
            }
            serviceAvailable = false;
            ForgetDevices();
            try
            {
                await Task.Delay(ServiceRetry, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void OnServiceMessage(Dictionary<string, object> message)
    {
        if (message.Number("DeviceID") is not { } id) return;
        var deviceId = (int)id;
        switch (message.Text("MessageType"))
        {
            case "Attached" when message.TryGetValue("Properties", out var value)
                                 && value is Dictionary<string, object> properties
                                 && properties.Text("ConnectionType") == "USB":
                using (gate.EnterScope())
                {
                    if (devices.ContainsKey(deviceId)) return;
                    var detached = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
                    var tunnelEnded = new SemaphoreSlim(0, 1);
                    devices[deviceId] = (detached, tunnelEnded);
                    _ = Task.Run(() => TunnelLoop(deviceId, detached.Token, tunnelEnded));
                }
                break;
            case "Detached":
                using (gate.EnterScope())
                {
                    if (devices.Remove(deviceId, out var device)) device.Detached.Cancel();
                }
                break;
        }
    }

    // One tunnel at a time for each attached device: a refused connect is tried again about every
    // second, and a handed-over tunnel is waited on until TunnelEnded.
    private async Task TunnelLoop(int deviceId, CancellationToken detached, SemaphoreSlim tunnelEnded)
    {
        try
        {
            while (!detached.IsCancellationRequested)
            {
                var tunnel = await TryConnectAsync(deviceId, detached);
                if (tunnel is null)
                {
                    await Task.Delay(ConnectRetry, detached);
                    continue;
                }
                onTunnel(tunnel, deviceId);
                await tunnelEnded.WaitAsync(detached);
            }
        }
        catch (OperationCanceledException)
        {
            // 기기가 빠졌거나 연결기가 닫혔다.
        }
    }

    private static async Task<Socket?> TryConnectAsync(int deviceId, CancellationToken token)
    {
        Socket? socket = null;
        try
        {
            socket = await ConnectServiceAsync(token);
            var connect = Request("Connect");
            connect["DeviceID"] = deviceId;
            // The port goes in network byte order, read back as a little-endian number.
            connect["PortNumber"] = (int)BinaryPrimitives.ReverseEndianness(DuoProtocol.UsbPort);
            using (var stream = new NetworkStream(socket, ownsSocket: false))
            {
                await stream.WriteAsync(Usbmux.Encode(connect, 2), token);
                if ((await Usbmux.ReadAsync(stream, token))?.Number("Number") == 0)
                {
                    var tunnel = socket;
                    socket = null;
                    return tunnel;
                }
            }
            return null;
        }
        catch (Exception e) when (e is SocketException or IOException or InvalidDataException or System.Xml.XmlException)
        {
            return null;
        }
        finally
        {
            socket?.Dispose();
        }
    }

    private static async Task<Socket> ConnectServiceAsync(CancellationToken token)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, Usbmux.ServicePort), token);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static Dictionary<string, object> Request(string type) => new()
    {
        ["MessageType"] = type,
        ["ClientVersionString"] = "DuoDisplay",
        ["ProgName"] = "DuoDisplay",
    };

    private void ForgetDevices()
    {
        using (gate.EnterScope())
        {
            foreach (var device in devices.Values) device.Detached.Cancel();
            devices.Clear();
        }
    }
}
