/*
 * Runs one phone connection over a socket. ReceiveLoop decodes incoming bytes into messages,
 * passes each one to SessionCore and carries out the actions it returns. Every outgoing byte array
 * goes into an unbounded channel that only SendLoop drains, so the socket has a single writer.
 * Virtual-monitor attach and reconfigure steps are chained one after another on `work` under
 * `gate`. End runs once: it hangs cleanup off that chain, then cancels both loops, closes the
 * socket and reports Ended.
 */
using System.Net.Sockets;
using System.Threading.Channels;
using DuoDisplay.Core.Protocol;
using DuoDisplay.Core.Session;
using DuoDisplay.Core.Video;
using DuoDisplay.Windows.Display;
using DuoDisplay.Windows.Video;
using Message = DuoDisplay.Core.Protocol.Message;

namespace DuoDisplay.Windows.App;

/// <summary>
/// 접속한 아이폰 한 대와의 세션. 받기·보내기 루프는 백그라운드 task에서 돌고, 보낼 데이터는
/// 채널(outbox)을 거쳐 SendLoop 하나만 소켓에 쓴다.
///
/// 가상 모니터 만들기·바꾸기는 work 체인에서 차례로 돌고, 끝낼 때의 정리도 그 체인 뒤에 걸어
/// 진행 중인 작업과 겹치지 않는다. 다음 세션은 이전 세션의 정리(previousCleanup)가 끝난 뒤에
/// 가상 모니터를 만든다.
/// </summary>
internal sealed class StreamSession
{
    public abstract record Event
    {
        public sealed record Streaming(DisplayPlan Plan) : Event;

        public sealed record Ended(string? Reason) : Event;
    }

    private readonly Socket socket;
    private readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// Each entry pairs the bytes with an optional callback. The callback runs only after every
    /// byte has been handed to the socket. SingleReader matches the single SendLoop consumer.
    /// </summary>
    private readonly Channel<(byte[] Data, Action? OnSent)> outbox =
        Channel.CreateUnbounded<(byte[], Action?)>(
            new UnboundedChannelOptions { SingleReader = true });
    private readonly Action<Event> onEvent;

    private readonly SessionCore core = new(HostClock.NowMicros, DuoProtocol.Version);
    private readonly Lock gate = new();
    /// <summary>
    /// 세션 정리(캡처 멈춤·가상 모니터 떼기)가 끝나면 완료되는 task다 — 다음 세션이 이것을
    /// 기다린 뒤 가상 모니터를 만든다.
    /// </summary>
    public Task Cleanup { get; private set; } = Task.CompletedTask;
    private Task work = Task.CompletedTask;
    private readonly Task previousCleanup;
    private string? monitorName;
    private readonly VideoPipeline pipeline;
    private readonly FramePacer pacer = new();
    private CursorTracker? cursor;
    /// <summary>
    /// Set only inside End under `gate`. The monitor steps check it so they skip their work once
    /// the session has ended.
    /// </summary>
    private bool ended;

    public StreamSession(Socket socket, Transport transport, Task previousCleanup, Action<Event> onEvent)
    {
        this.socket = socket;
        Transport = transport;
        // A null previous cleanup counts as already finished.
        this.previousCleanup = previousCleanup ?? Task.CompletedTask;
        this.onEvent = onEvent;
        pipeline = new VideoPipeline(
            pacer,
            send: (packet, onSent) => Enqueue(packet, onSent),
            cursorImage: image => Enqueue(MessageFramer.Encode(image)),
            stopped: reason => End(reason));
        PeerDescription = transport == Transport.Usb
            ? "케이블로 연결된 아이폰"
            : socket.RemoteEndPoint?.ToString() ?? "아이폰";
    }

    public Transport Transport { get; }
    public string PeerDescription { get; }

    public void Start()
    {
        // Disables Nagle batching so small messages such as cursor positions go out without delay.
        socket.NoDelay = true;
        // Both loops are started without being awaited. Each catches its own connection errors and
        // turns them into End.
        _ = SendLoop();
        _ = ReceiveLoop();
    }

    public void Close() => End(null);

    private async Task ReceiveLoop()
    {
        MessageDecoder decoder = new(MessageFramer.DefaultMaxFrameLength);
        byte[] buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                int received = await socket.ReceiveAsync(buffer.AsMemory(), cancel.Token);
                // A zero-byte read means the peer closed the connection cleanly, so the session
                // ends with no reason.
                if (received == 0)
                {
                    break;
                }
                // The decoder keeps partial frames between reads, so a single read can yield zero,
                // one or several messages.
                foreach (Message message in decoder.Append(buffer.AsSpan(0, received)))
                {
                    foreach (SessionAction action in core.Handle(message))
                    {
                        Perform(action);
                    }
                }
            }
            End(null);
        }
        catch (ProtocolException)
        {
            End("잘못된 데이터를 받아 연결을 끊었어요");
        }
        catch (Exception ex) when (
            ex is SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // A pending cancellation means End already closed the session, so the resulting
            // exception gets no reason.
            End(cancel.IsCancellationRequested ? null : $"연결이 끊겼어요: {ex.Message}");
        }
    }

    private void Perform(SessionAction action)
    {
        switch (action)
        {
            case SessionAction.Send send:
                Enqueue(MessageFramer.Encode(send.Message));
                break;
            case SessionAction.StartStreaming start:
                // 가상 모니터 만들기는 오래 걸리니 work 체인으로 넘긴다.
                Serial(() => StartStreaming(start.Plan));
                break;
            case SessionAction.Reconfigure reconfigure:
                Serial(() => Reconfigure(reconfigure.Plan));
                break;
            case SessionAction.RequestKeyframe:
                pipeline.RequestKeyframe();
                break;
            case SessionAction.End end:
                if (end.FinalMessage is { } final)
                {
                    // 마지막 메시지를 보낸 뒤에 끝낸다.
                    Enqueue(MessageFramer.Encode(final), () => End(end.Reason));
                }
                else
                {
                    End(end.Reason);
                }
                break;
        }
    }

    private async Task StartStreaming(DisplayPlan plan)
    {
        // Waits until the previous session has detached its monitor before this session attaches a
        // new one.
        await previousCleanup;
        // The session may have ended while it was waiting.
        if (ended)
        {
            return;
        }
        monitorName = VirtualMonitor.Attach(plan);
        StartCapture(plan);
    }

    private Task Reconfigure(DisplayPlan plan)
    {
        if (ended || monitorName is null)
        {
            return Task.CompletedTask;
        }
        // Capture is stopped before the monitor is reattached with the new plan. This method runs
        // synchronously, so it returns a completed task.
        StopCapture();
        monitorName = VirtualMonitor.Attach(plan);
        StartCapture(plan);
        return Task.CompletedTask;
    }

    private void StartCapture(DisplayPlan plan)
    {
        if (ended || monitorName is null)
        {
            return;
        }
        pipeline.Start(monitorName, plan.PixelSize);
        cursor = new CursorTracker(monitorName, position => Enqueue(MessageFramer.Encode(position)));
        cursor.Start();
        // Checked again because the pipeline's stopped callback or another thread may have called
        // End while capture was starting.
        if (!ended)
        {
            onEvent(new Event.Streaming(plan));
        }
    }

    private void StopCapture()
    {
        cursor?.Dispose();
        cursor = null;
        pipeline.Stop();
    }

    // 가상 모니터 작업을 work 체인에 이어 차례로 돌린다.
    private void Serial(Func<Task> operation)
    {
        using (gate.EnterScope())
        {
            // An async lambda makes ContinueWith return a nested task. Unwrap makes `work`
            // complete only when the operation itself finishes, so later steps and cleanup wait
            // for it. With TaskContinuationOptions.None, each link runs even if the previous one
            // faulted.
            work = work.ContinueWith(async _ =>
            {
                try
                {
                    await operation();
                }
                catch (Exception ex) when (ex is VirtualMonitorException or InvalidOperationException)
                {
                    End(ex.Message);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }

    private void Enqueue(byte[] data, Action? onSent = null)
    {
        // An unbounded channel refuses a write only after its writer is completed. In that case
        // the callback is invoked directly so that chained actions are not lost.
        if (!outbox.Writer.TryWrite((data, onSent)) && onSent is not null)
        {
            onSent();
        }
    }

    private async Task SendLoop()
    {
        try
        {
            await foreach ((byte[] data, Action? onSent) in outbox.Reader.ReadAllAsync(cancel.Token))
            {
                Memory<byte> remaining = data;
                // SendAsync may write only part of the buffer, so the remainder is sliced off and
                // sent until nothing is left.
                while (!remaining.IsEmpty)
                {
                    int sent = await socket.SendAsync(remaining, cancel.Token);
                    remaining = remaining.Slice(sent);
                }
                onSent?.Invoke();
            }
        }
        catch (Exception ex) when (
            ex is SocketException or OperationCanceledException or ObjectDisposedException)
        {
            End(cancel.IsCancellationRequested ? null : $"연결이 끊겼어요: {ex.Message}");
        }
    }

    private void End(string? reason)
    {
        // 정리는 work 체인 뒤에 건다 — 진행 중인 가상 모니터 작업이 끝난 다음에 캡처를 멈추고
        // 가상 모니터를 뗀다.
        using (gate.EnterScope())
        {
            // Several paths can call End: both loops, pipeline stop, a failing monitor step and
            // Close. Only the first call does any work.
            if (ended)
            {
                return;
            }
            ended = true;
            // Cleanup is queued behind every pending monitor step. Detach runs only if a monitor
            // was actually attached.
            Cleanup = work.ContinueWith(_ =>
            {
                StopCapture();
                pipeline.Dispose();
                if (monitorName is not null)
                {
                    VirtualMonitor.Detach();
                }
            }, TaskScheduler.Default);
        }
        // These steps happen after the lock is released. Cancelling wakes both loops, and their
        // later calls to End return early. The event handler also runs outside the lock.
        cancel.Cancel();
        outbox.Writer.TryComplete();
        socket.Dispose();
        onEvent(new Event.Ended(reason));
    }
}
