/*
 * Coordinates how the app waits for display clients and connects them, both over the LAN through a
 * TCP listener advertised with Bonjour and over USB tunnels from UsbConnector. Only one
 * StreamSession is active at a time. Callbacks from the accept loop, Bonjour, the USB connector
 * and the session are all posted to the UI SynchronizationContext, so every state change runs on
 * that one thread. Each new session is passed the previous session's cleanup task. Session events
 * are matched against sessionId so that late events from a replaced session do not change the
 * status.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using DuoDisplay.Core.Protocol;
using DuoDisplay.Core.Usb;
using DuoDisplay.Windows.Display;
using DuoDisplay.Windows.Net;

namespace DuoDisplay.Windows.App;

/// <summary>
/// UI가 LAN 대기와 USB 터널을 조립해 한 세션으로 넘기는 조정자.
/// 승격은 돌고 있는 세션을 끊을 뿐, 연결 절차와 재시도는 클라이언트가 책임진다.
/// </summary>
internal sealed class StreamController : IDisposable
{
    private readonly SynchronizationContext ui;
    private TcpListener? listener;
    private BonjourAdvertiser? bonjour;
    private UsbConnector? usb;
    private StreamSession? session;
    /// <summary>
    /// Regenerated for each accepted session and captured in that session's callback, so
    /// SessionChanged can tell current events from stale ones.
    /// </summary>
    private Guid sessionId;
    /// <summary>
    /// Starts as a completed task and holds the latest virtual-monitor cleanup. It is handed to the
    /// next session and awaited by Dispose.
    /// </summary>
    private Task lastCleanup;

    public StreamController(SynchronizationContext ui)
    {
        this.ui = ui;
        lastCleanup = Task.CompletedTask;
        Current = new Status.Stopped();
    }

    public event Action? Changed;

    public Status Current { get; private set; }

    public string? LastMessage { get; private set; }

    public bool CableServiceAvailable => usb?.ServiceAvailable ?? false;

    public void Start()
    {
        // A non-null listener means waiting has already started, so a second Start does nothing.
        if (listener is not null)
        {
            return;
        }

        try
        {
            // 지난 세션이 만든 가상 모니터를 먼저 치워 멈춤·강제 종료에도 다시 뜨지 않게 한다.
            lastCleanup = Task.Run(VirtualMonitor.Detach);

            var tcp = new TcpListener(IPAddress.IPv6Any, 0);
            tcp.Server.DualMode = true;
            tcp.Start();
            listener = tcp;
            // Not awaited. The loop ends once Stop closes the listener.
            _ = AcceptLoop(tcp);

            bonjour = new BonjourAdvertiser();
            bonjour.Failed += message => ui.Post(_ => SetStatus(new Status.Failed(message)), null);
            bonjour.Register(Environment.MachineName, (ushort)((IPEndPoint)tcp.LocalEndpoint).Port);

            usb = new UsbConnector((tunnel, deviceId) => ui.Post(
                _ => Accept(tunnel, Transport.Usb, deviceId), null));
            usb.Start();

            SetStatus(new Status.Waiting());
        }
        catch (Exception e) when (e is SocketException or Win32Exception)
        {
            // Stop tears down whatever was partly started. The Failed status set next replaces the
            // Stopped status that Stop sets.
            Stop();
            SetStatus(new Status.Failed($"대기를 시작하지 못했어요: {e.Message}"));
        }
    }

    public void Stop()
    {
        usb?.Dispose();
        usb = null;
        bonjour?.Dispose();
        bonjour = null;
        // Only asks the session to close. The field is cleared later, when its Ended event reaches
        // SessionChanged.
        session?.Close();
        listener?.Stop();
        listener = null;
        SetStatus(new Status.Stopped());
    }

    public void Disconnect() => session?.Close();

    /// <summary>
    /// 프로그램이 끝날 때 클리너까지 끝낸다. 클리너가 가상 모니터를 치우지 않으면
    /// 프로세스가 죽어도 만든 모니터가 살아남는다.
    /// </summary>
    public void Dispose()
    {
        var last = session;
        // Blocks the calling thread for at most five seconds, waiting on the active session's
        // cleanup or, if there is none, the last recorded cleanup.
        Stop();
        (last?.Cleanup ?? lastCleanup).Wait(TimeSpan.FromSeconds(5));
    }

    private async Task AcceptLoop(TcpListener tcp)
    {
        while (true)
        {
            Socket socket;
            try
            {
                socket = await tcp.AcceptSocketAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                break; // Stop이 리스너를 닫았다.
            }

            // 받아들인 소켓으로는 연결 전에 데이터가 먼저 도는 일 없이 바로 UI에서 붙인다.
            ui.Post(_ => Accept(socket, Transport.Wifi, null), null);
        }
    }

    private void Accept(Socket socket, Transport transport, int? deviceId)
    {
        // A null listener means Stop ran between the post and this call.
        if (listener is null)
        {
            socket.Dispose(); // 대기가 멈춘 사이 도착한 연결.
            return;
        }

        if (session is not null)
        {
            // If the policy refuses the new transport, the socket is dropped. For a USB tunnel,
            // the connector is also told that the tunnel ended.
            if (!TransportPolicy.ShouldReplace(session.Transport, transport))
            {
                socket.Dispose();
                if (deviceId is { } refused)
                {
                    usb?.TunnelEnded(refused);
                }

                return;
            }

            session.Close(); // 케이블 승격: Wi-Fi 세션은 끊고 케이블을 받는다.
            lastCleanup = session.Cleanup; // its late Ended is ignored, so the new session waits on this cleanup here
        }

        LastMessage = null;
        // The id is captured in the session's callback below.
        var current = sessionId = Guid.NewGuid();
        var next = new StreamSession(socket, transport, lastCleanup,
            e => ui.Post(_ => SessionChanged(e, current, deviceId), null));
        session = next;
        SetStatus(new Status.Connecting(next.PeerDescription));
        next.Start();
    }

    private void SessionChanged(StreamSession.Event e, Guid id, int? deviceId)
    {
        switch (e)
        {
            // Only the current, still-set session may move the status to Streaming.
            case StreamSession.Event.Streaming streaming when id == sessionId && session is not null:
                SetStatus(new Status.Streaming(session.PeerDescription, streaming.Plan));
                break;
            case StreamSession.Event.Ended finished:
                // The tunnel is reported as ended even for a stale session, because it belongs to
                // that device.
                if (deviceId is { } ended)
                {
                    usb?.TunnelEnded(ended);
                }

                if (id != sessionId || session is null)
                {
                    break; // 이미 승격으로 바뀐 세션의 뒤늦은 종료.
                }

                lastCleanup = session.Cleanup;
                session = null;
                LastMessage = finished.Reason;
                // Returns to Waiting while the listener still exists, and otherwise reports
                // Stopped.
                SetStatus(listener is null ? new Status.Stopped() : new Status.Waiting());
                break;
        }
    }

    private void SetStatus(Status status)
    {
        Current = status;
        // Raised synchronously on whichever thread calls SetStatus, which is the UI thread for
        // every posted callback.
        Changed?.Invoke();
    }

    public abstract record Status
    {
        public sealed record Stopped : Status;

        public sealed record Waiting : Status;

        public sealed record Connecting(string Peer) : Status;

        public sealed record Streaming(string Peer, DisplayPlan Plan) : Status;

        public sealed record Failed(string Message) : Status;
    }
}
