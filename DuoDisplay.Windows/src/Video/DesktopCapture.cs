/*
 * Captures one virtual monitor's desktop image and turns each frame into an NV12 GPU texture. Open
 * finds the adapter output whose GDI device name matches, creates a D3D11 device on that adapter
 * and starts desktop duplication on it. The caller then loops through Acquire, optionally
 * ReadPointerShape, then ConvertCurrent, then ReleaseFrame. The acquired frame is held in shared
 * state between Acquire and ReleaseFrame. When Acquire reports Lost, Recreate restarts duplication
 * on the same device. ConvertCurrent writes into a ring of eight NV12 textures, so a returned
 * texture is written again eight conversions later.
 */
using System.Runtime.InteropServices;
using DuoDisplay.Core.Cursor;
using DuoDisplay.Core.Protocol;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;
using static Vortice.DXGI.DXGI;
using PointerShapeType = DuoDisplay.Core.Cursor.PointerShapeType;
using ResultCode = Vortice.DXGI.ResultCode;

namespace DuoDisplay.Windows.Video;

// 가상 모니터 출력을 DXGI Desktop Duplication으로 받아 GPU에서 NV12로 변환한다
internal sealed partial class DesktopCapture : IDisposable {
    /// <summary>
    /// Timeout means no new frame arrived within the wait; Lost means duplication is gone or null
    /// and Recreate is needed.
    /// </summary>
    public enum FrameResult { Timeout, Frame, Lost }
    /// <summary>
    /// After a slot is handed out, the next seven conversions leave its texture untouched.
    /// </summary>
    private const int RingSize = 8;  // NV12 출력 링
    private readonly IDXGIAdapter1 adapter;
    private readonly IDXGIOutput1 output;
    private readonly ID3D11DeviceContext context;
    private readonly ID3D11VideoDevice videoDevice;
    private readonly ID3D11VideoContext videoContext;
    private readonly PixelSize size;
    private readonly ID3D11Texture2D[] nv12 = new ID3D11Texture2D[RingSize];
    private IDXGIOutputDuplication? duplication;
    private IDXGIResource? frame;
    private byte[] pointerBuffer = [];
    /// <summary>
    /// Ring slot for the next ConvertCurrent to write, cycling 0 through 7.
    /// </summary>
    private int next;
    private ID3D11Texture2D? bgra;
    private ID3D11VideoProcessorEnumerator? processorEnumerator;
    private ID3D11VideoProcessor? processor;
    private ID3D11VideoProcessorInputView? inputView;
    private readonly ID3D11VideoProcessorOutputView?[] outputViews = new ID3D11VideoProcessorOutputView?[RingSize];
    /// <summary>
    /// Width, height and format of the source frame, compared in ConvertCurrent to decide whether
    /// to rebuild.
    /// </summary>
    private (uint, uint, Format) source;

    private DesktopCapture(IDXGIAdapter1 adapter, IDXGIOutput1 output, ID3D11Device device, ID3D11DeviceContext context, PixelSize size) {
        this.adapter = adapter; this.output = output; Device = device; this.context = context; this.size = size; AdapterLuid = adapter.Description1.Luid;
        videoDevice = device.QueryInterface<ID3D11VideoDevice>();
        videoContext = context.QueryInterface<ID3D11VideoContext>();
        // The NV12 textures have the size passed to Open, whatever the captured frame's size. They
        // are bound for both video processor output and encoder input.
        for (var i = 0; i < RingSize; i++) nv12[i] = device.CreateTexture2D(new Texture2DDescription(Format.NV12, (uint)size.Width, (uint)size.Height, 1, 1, BindFlags.RenderTarget | BindFlags.VideoEncoder, ResourceUsage.Default));
        // If duplication fails, Dispose releases the adapter, output and device handed in, so
        // Open's caller has nothing left to clean up.
        try { Duplicate(); } catch { Dispose(); throw; }
    }

    public ID3D11Device Device { get; }
    public Luid AdapterLuid { get; }

    public static DesktopCapture Open(string gdiDeviceName, PixelSize size) {
        using var factory = CreateDXGIFactory1<IDXGIFactory1>();
        // Enumeration stops when EnumAdapters1 or EnumOutputs no longer succeeds. Each output and
        // adapter that does not match is disposed.
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++) {
            for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++) {
                if (!string.Equals(output.Description.DeviceName, gdiDeviceName, StringComparison.OrdinalIgnoreCase)) { output.Dispose(); continue; }
                var output1 = output.QueryInterface<IDXGIOutput1>(); output.Dispose();
                // The device must live on the adapter that owns the output for duplication to
                // work. BGRA and video support are requested for the BGRA copy and the video
                // processor.
                var result = D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                    [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out ID3D11Device? device, out ID3D11DeviceContext? context);
                if (result.Failure || device is null || context is null) {
                    output1.Dispose(); adapter.Dispose();
                    throw new InvalidOperationException($"그래픽 장치를 만들지 못했어요 ({result.Code:X8})");
                }
                // Serializes calls into the shared immediate context when several threads use the
                // device.
                using (var multithread = device.QueryInterface<ID3D11Multithread>()) multithread.SetMultithreadProtected(true);
                return new DesktopCapture(adapter, output1, device, context, size);
            }
            adapter.Dispose();
        }
        throw new InvalidOperationException("가상 모니터(" + gdiDeviceName + ")를 그래픽 카드 출력에서 찾지 못했어요");
    }

    private void Duplicate() {
        // If IDXGIOutput5 is available, frames are asked for in BGRA; otherwise the older
        // DuplicateOutput is used.
        using var output5 = output.QueryInterfaceOrNull<IDXGIOutput5>();
        duplication = output5 is not null ? output5.DuplicateOutput1(Device, [Format.B8G8R8A8_UNorm]) : output.DuplicateOutput(Device);
    }

    public bool Recreate() {
        // The held frame is returned before the old duplication is disposed.
        ReleaseFrame();
        duplication?.Dispose(); duplication = null;
        // On failure, duplication stays null, so Acquire keeps returning Lost until a later
        // Recreate succeeds.
        try { Duplicate(); return true; } catch (SharpGenException) { return false; }
    }

    public FrameResult Acquire(uint timeoutMs, out OutduplFrameInfo info) {
        info = default;
        if (duplication is null) return FrameResult.Lost;
        var r = duplication.AcquireNextFrame(timeoutMs, out info, out var resource);
        if (r == ResultCode.WaitTimeout) return FrameResult.Timeout;
        if (r == ResultCode.AccessLost) return FrameResult.Lost;   // 전체화면 전환·UAC·모드 변경
        r.CheckError();
        // Kept until ReleaseFrame; DXGI expects the previous frame to be released before the next
        // acquire.
        frame = resource;
        return FrameResult.Frame;
    }

    public void ReleaseFrame() {
        if (frame is null) return;
        frame.Dispose(); frame = null;
        duplication?.ReleaseFrame();
    }

    public PointerShape? ReadPointerShape(in OutduplFrameInfo info) {
        // A buffer size of zero means no new cursor shape came with this frame.
        if (duplication is null || info.PointerShapeBufferSize == 0) return null;
        // The buffer only grows. For example, a 4096-byte buffer facing an 8192-byte shape is
        // replaced by an 8192-byte array, and smaller shapes later reuse it.
        if (pointerBuffer.Length < info.PointerShapeBufferSize) pointerBuffer = new byte[(int)info.PointerShapeBufferSize];
        var handle = GCHandle.Alloc(pointerBuffer, GCHandleType.Pinned);
        try {
            var r = duplication.GetFramePointerShape((uint)pointerBuffer.Length, handle.AddrOfPinnedObject(), out var needed, out var meta);
            if (r.Failure) return null;
            // Only the needed bytes are copied, so the result does not share the reusable buffer.
            return new PointerShape((PointerShapeType)meta.Type, (int)meta.Width, (int)meta.Height, (int)meta.Pitch, meta.HotSpot.X, meta.HotSpot.Y, pointerBuffer.AsSpan(0, (int)needed).ToArray());
        } finally { handle.Free(); }
    }

    // 받은 BGRA 프레임을 NV12로 변환한다. 반환은 링 슬롯 하나다.
    public ID3D11Texture2D ConvertCurrent() {
        if (frame is null) throw new InvalidOperationException("받은 프레임이 없어요");
        using var bgraIn = frame.QueryInterface<ID3D11Texture2D>();
        var desc = bgraIn.Description;
        if (bgra is null || source != (desc.Width, desc.Height, desc.Format)) {
            BuildProcessor(desc);   // 원본 크기·형식이 바뀌면 다시 만든다
        }
        // Copies into the private BGRA texture so the processor's input works from it rather than
        // from the duplicated surface, which ReleaseFrame gives back.
        context.CopyResource(bgra!, bgraIn);
        var n = next;
        // For example, with next at 7, slot 7 is written and next wraps to 0.
        next = (next + 1) % RingSize;
        videoContext.VideoProcessorBlt(processor!, outputViews[n]!, 0, 1,
            [new VideoProcessorStream { Enable = true, InputSurface = inputView! }]);
        return nv12[n]!;
    }

    private void DisposeProcessor() {
        for (var i = 0; i < RingSize; i++) { outputViews[i]?.Dispose(); outputViews[i] = null; }
        inputView?.Dispose(); processor?.Dispose(); processorEnumerator?.Dispose(); bgra?.Dispose();
        // Clearing bgra makes ConvertCurrent rebuild the processor on its next call.
        inputView = null; processor = null; processorEnumerator = null; bgra = null;
    }

    public void Dispose() {
        // Releases the frame before the duplication, and the processor objects and ring before the
        // device, output and adapter they depend on.
        ReleaseFrame();
        duplication?.Dispose(); duplication = null;
        DisposeProcessor();
        foreach (var t in nv12) t?.Dispose();
        videoContext.Dispose(); videoDevice.Dispose(); context.Dispose(); Device.Dispose(); output.Dispose(); adapter.Dispose();
    }
}
