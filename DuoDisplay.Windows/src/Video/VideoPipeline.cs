using DuoDisplay.Core.Cursor;
using DuoDisplay.Core.Protocol;
using static DuoDisplay.Core.Protocol.Message;
using DuoDisplay.Core.Video;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace DuoDisplay.Windows.Video;

/// <summary>
/// 화면 캡처 → HEVC 인코드 → 패킷화 → 송신 루프.
/// 캡처 스레드가 DXGI 복제 프레임을 받아 커서 모양이 바뀌면 알리고, 페이서가 허락하면 프레임을 인코더에 제출한다.
/// 인코더 출력은 <see cref="EncoderTickets"/> 로 정산한 뒤 패킷으로 만들어 보낸다. 캡처를 잃으면 복제를 다시 만들고,
/// 복구가 안 되거나 오류가 나면 한 번만 중지를 알린다.
/// </summary>
public sealed class VideoPipeline : IDisposable {
    /// <summary>
    /// Also bounds how long Stop waits for the capture loop to notice stopRequested.
    /// </summary>
    private const uint AcquireTimeoutMs = 50;
    /// <summary>
    /// Counts consecutive Lost results. Only a delivered frame resets it; Timeout does not.
    /// </summary>
    private const int MaxRecreateAttempts = 50;

    private readonly FramePacer pacer;
    private readonly Action<byte[], Action> send;          // packet + send-complete hook (single sender thread)
    private readonly Action<CursorImage> cursorImage;
    private readonly Action<string> stopped;               // why
    private readonly EncoderTickets tickets;

    private DesktopCapture? capture;
    private HevcEncoder? encoder;
    private Thread? captureThread;
    private PixelSize size;
    private volatile bool stopRequested;
    /// <summary>
    /// 0 or 1, flipped once through Interlocked.Exchange.
    /// </summary>
    private int failed;
    private readonly Lock gate = new();

    public VideoPipeline(FramePacer pacer, Action<byte[], Action> send, Action<CursorImage> cursorImage,
                         Action<string> stopped) {
        this.pacer = pacer;
        this.send = send;
        this.cursorImage = cursorImage;
        this.stopped = stopped;
        tickets = new EncoderTickets(pacer);
    }

    /// <summary>supplies the current adapter/output to attach to; the negotiated frame size.</summary>
    public void Start(string gdiDeviceName, PixelSize size) {
        if (captureThread is not null) throw new InvalidOperationException("이미 캡처 중이에요");
        this.size = size;
        stopRequested = false;
        failed = 0;
        tickets.Clear();  // belt-and-suspenders: Stop() already cleared, but a fresh start must never leak stale debts
        pacer.Reset();
        // If the encoder cannot be built, the capture is disposed and the error propagates.
        RunOnMta(() => {
            capture = DesktopCapture.Open(gdiDeviceName, size);
            try {
                encoder = new HevcEncoder(capture.Device, capture.AdapterLuid, size, OnEncoded, Fail);
            } catch {
                capture.Dispose();
                capture = null;
                throw;
            }
        });
        captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "Duo 화면 캡처" };
        captureThread.Start();
    }

    public void Stop() {
        stopRequested = true;
        captureThread?.Join();          // returns within ~AcquireTimeout once stop is seen
        captureThread = null;
        // Disposed before the capture, since the encoder uses the capture's device.
        encoder?.Dispose();
        encoder = null;
        capture?.Dispose();
        capture = null;
        // Cleared after the encoder is gone, so ticket updates from late outputs are dropped too.
        tickets.Clear();
        pacer.Reset();
    }

    public void RequestKeyframe() => pacer.RequestKeyframe();

    public void Dispose() => Stop();

    // ── capture loop ──────────────────────────────────────────────────────

    private void CaptureLoop() {
        // The loop holds its own reference for the whole run.
        var cap = capture;
        var attempts = 0;
        while (!stopRequested) {
            DesktopCapture.FrameResult result;
            OutduplFrameInfo info;
            try {
                result = cap.Acquire(AcquireTimeoutMs, out info);
            } catch (SharpGenException ex) {
                Fail($"화면 캡처가 멈췄어요 ({ex.HResult:X8})");
                break;
            }
            if (result == DesktopCapture.FrameResult.Timeout) continue;
            if (result == DesktopCapture.FrameResult.Lost) {
                if (++attempts > MaxRecreateAttempts) { Fail("화면 캡처가 끊겼어요"); break; }
                // the secure (credential) desktop pops up constantly — keep waiting for the session desktop to return
                if (!cap.Recreate()) Thread.Sleep(100);
                continue;
            }
            attempts = 0;
            try {
                // A shape is present only when the buffer size is nonzero.
                if (info.PointerShapeBufferSize > 0) {
                    var shape = cap.ReadPointerShape(info);
                    if (shape is not null) {
                        var image = CursorShape.ToMessage(shape, size.Width, size.Height);
                        if (image is not null) cursorImage(image);
                    }
                }
                // A zero present time means no new desktop image, only pointer changes.
                if (info.LastPresentTime != 0) Encode(cap, info.LastPresentTime);
            } catch (SharpGenException ex) {
                Fail($"화면을 변환하지 못했어요 ({ex.HResult:X8})");
                break;
            } finally {
                // Every acquired frame is released, including when the loop breaks on an error.
                cap.ReleaseFrame();
            }
        }
    }

    // ticket bookkeeping is serialized with OnEncoded under the gate
    private void Encode(DesktopCapture capture, long presentTicks) {
        if (encoder is not { } enc) return;
        if (pacer.TryBeginEncode() is not { } ticket) return;
        var texture = capture.ConvertCurrent();
        var pts = HostClock.FromTicks(presentTicks);
        // TrySubmit runs inside the lock. An output arriving on the event thread waits, so it is
        // always counted after its submission.
        lock (gate) tickets.Submitted(ticket, enc.TrySubmit(texture, pts, ticket.ForceKeyframe));
    }

    /// <summary>티켓 정산 → 패킷화 → 송신.</summary>
    private void OnEncoded(EncodedAccessUnit unit, ulong ptsMicros) {
        lock (gate) tickets.OutputArrived();
        if (stopRequested) return; // encoder Dispose path drains stragglers
        send(pacer.Package(unit, ptsMicros), pacer.SendCompleted);
    }

    private void Fail(string reason) {
        // The failure is reported once only. It goes to the thread pool, so a handler that calls
        // Stop never joins the thread it runs on.
        if (stopRequested) return; // orderly shutdown races every accessor — not a failure
        if (Interlocked.Exchange(ref failed, 1) == 1) return;
        ThreadPool.QueueUserWorkItem(_ => stopped(reason));
    }

    /// <summary>DXGI 복제와 MF 객체를 MTA 스레드에서 만든다. 호출 스레드가 MTA 가 아니면
    /// 임시 MTA 스레드에서 실행하고 끝날 때까지 기다린다.</summary>
    private static void RunOnMta(Action action) {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA) {
            action();
            return;
        }
        Exception? error = null;
        var thread = new Thread(() => { try { action(); } catch (Exception ex) { error = ex; } });
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        thread.Join();
        // InvalidOperationException passes through unchanged. Any other error is wrapped with its
        // message.
        if (error is InvalidOperationException) throw error; // already actionable
        if (error is not null) throw new InvalidOperationException("화면 전송을 준비하지 못했어요: " + error.Message, error);
    }
}
