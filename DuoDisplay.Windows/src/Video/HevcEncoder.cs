/*
 * Wraps an asynchronous hardware Media Foundation HEVC encoder that takes D3D11 NV12 textures. The
 * constructor starts Media Foundation once per process and binds the caller's device through a
 * DXGI device manager. It then keeps the first enumerated encoder that accepts the configuration,
 * sends the begin-streaming messages and starts an event thread. That thread turns NeedInput
 * events into an input credit counter shared with TrySubmit. It turns HaveOutput events into one
 * ProcessOutput call, whose sample is copied, converted to Annex B and passed to onOutput. The
 * stopping flag, set first in Dispose, makes both threads quit and silences failure reports during
 * shutdown.
 */
using System.Runtime.InteropServices;
using DuoDisplay.Core.Protocol;
using DuoDisplay.Core.Video;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using LuidStruct = Vortice.Luid;

namespace DuoDisplay.Windows.Video;

/// <summary>
/// 하드웨어 HEVC 인코더 (캡처 어댑터의 비동기 MFT 를 우선 활성화). 120 fps·저지연 CBR.
/// 이벤트 스레드가 NeedInput 마다 입력 크레딧을 하나 주고, HaveOutput 마다 출력 1개를 꺼내
/// Annex B 접근 단위로 넘긴다.
/// </summary>
sealed class HevcEncoder : IDisposable {
    // MF_E_TRANSFORM_* results of ProcessOutput
    private const int StreamChange = unchecked((int)0xC00D6D61);
    private const int NeedMoreInput = unchecked((int)0xC00D6D72);

    /// <summary>
    /// Lazy ensures MFStartup runs only once even when encoders are built from several threads;
    /// reading Value in the constructor is what triggers it.
    /// </summary>
    private static readonly Lazy<bool> Started = new(() => {
        MediaFactory.MFStartup(true).CheckError();
        return true; // process-wide; never shut down explicitly
    });

    private const uint BitRate = 20_000_000;
    private const uint GopFrames = 600;       // 5 s keyframe cadence at 120 fps
    /// <summary>
    /// The value is truncated: 120 × 83,333 = 9,999,960 units, which is 40 short of one second.
    /// </summary>
    private const long FrameDuration = 83_333; // 100 ns: 1/120 s

    // MF_VIDEO_INTERLACE_MODE / primaries / transfer / matrix / range (the phone shows a plain sRGB desktop)
    private const uint InterlaceProgressive = 2;
    private const uint PrimariesBt709 = 2, TransferBt709 = 5, MatrixBt709 = 1, NominalRange16To235 = 2;
    private const uint HevcMain = 1; // eAVEncH265VProfile_Main

    private readonly Action<EncodedAccessUnit, ulong> onOutput;
    private readonly Action<string> onFailure;
    private readonly IMFDXGIDeviceManager manager;
    private readonly IMFActivate activate;
    private readonly IMFTransform transform;
    private readonly IMFMediaEventGenerator events;
    private readonly CodecApi? codecApi;
    private readonly bool providesSamples;
    private readonly int outputBufferSize;
    private readonly Thread eventThread;
    /// <summary>
    /// Counts NeedInput events not yet answered by a ProcessInput call. The event thread increments
    /// it, TrySubmit consumes it with compare-exchange, and it is given back when ProcessInput
    /// throws.
    /// </summary>
    private int inputCredit;
    private volatile bool stopping;
    /// <summary>
    /// Cached parameter sets from the output type. Deliver fills it on the first keyframe that
    /// lacks inline headers, and a stream change clears it. Only the event thread touches it.
    /// </summary>
    private IReadOnlyList<byte[]> headerSets = Array.Empty<byte[]>();
    private static readonly Guid EnumAdapterLuid = new("1d39518c-e220-4da8-a07f-ba172552d6b1");

    public HevcEncoder(ID3D11Device device, LuidStruct adapterLuid, PixelSize size,
                       Action<EncodedAccessUnit, ulong> onOutput, Action<string> onFailure) {
        _ = Started.Value;
        this.onOutput = onOutput;
        this.onFailure = onFailure;

        manager = MediaFactory.MFCreateDXGIDeviceManager();
        // Binds the capture device to the manager; Configure later hands this manager to the
        // encoder so it can read the capture textures directly.
        manager.ResetDevice(device).CheckError();

        var candidates = Candidates(adapterLuid);
        // Activate disposes every candidate it does not keep, so on failure only the manager is
        // still left to release here.
        try { (activate, transform) = Activate(candidates, size); } catch { manager.Dispose(); throw; }
        events = transform.QueryInterface<IMFMediaEventGenerator>();
        codecApi = CodecApi.From(transform);

        var info = transform.GetOutputStreamInfo(0);
        // When the MFT supplies its own output samples, DrainOne passes a null sample; otherwise
        // DrainOne must supply a memory buffer of outputBufferSize.
        providesSamples = (info.Flags & (MftOutputStreamFlags.ProvidesSamples | MftOutputStreamFlags.CanProvideSamples)) != 0;
        // A zero size hint falls back to one byte per pixel, e.g. 1920×1080 gives 2,073,600 bytes.
        outputBufferSize = info.Size > 0 ? info.Size : size.Width * size.Height;

        // Streaming starts only after Configure has set both media types; the event thread is
        // started afterwards.
        transform.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
        transform.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);

        eventThread = new Thread(EventLoop) { IsBackground = true, Name = "Duo HEVC 인코더 이벤트" };
        eventThread.Start();
    }

    // NV12 in / HEVC out, hardware encoders on the capture adapter first; falls back to every hardware
    // encoder when the adapter-filtered enumeration yields nothing.
    private static List<IMFActivate> Candidates(LuidStruct luid) {
        var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.NV12 };
        var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.Hevc };
        const uint flags = 0x04 | 0x40; // MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_SORTANDFILTER
        var list = new List<IMFActivate>();
        try {
            using var filter = MediaFactory.MFCreateAttributes(1);
            // The filter blob is the 8-byte adapter LUID: LowPart in bytes 0–3 and HighPart in
            // bytes 4–7, in host byte order.
            var blob = new byte[8];
            BitConverter.TryWriteBytes(blob.AsSpan(0, 4), luid.LowPart);
            BitConverter.TryWriteBytes(blob.AsSpan(4, 4), luid.HighPart);
            filter.SetBlob(EnumAdapterLuid, blob).CheckError();
            // Returns a CoTaskMem array of activation pointers; Read wraps each entry and frees
            // the array.
            MediaFactory.MFTEnum2(TransformCategoryGuids.VideoEncoder, flags, input, output, filter, out var array, out var count);
            list.AddRange(Read(array, count));
        } catch (SharpGenException) {
            // MFTEnum2 unsupported on very old systems — unfiltered enumeration order is inconsequential there
        }
        // Also runs when the adapter filter matched nothing, so an encoder on another adapter can
        // still be used.
        if (list.Count == 0) {
            MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, input, output, out var array, out var count);
            list.AddRange(Read(array, count));
        }
        return list;
    }

    private static IEnumerable<IMFActivate> Read(nint array, uint count) {
        // A null array yields an empty list, which Activate turns into the not-found error.
        if (array == nint.Zero) return Array.Empty<IMFActivate>();
        var list = new List<IMFActivate>((int)count);
        // Each slot is pointer-sized, so entry i sits at byte offset i × nint.Size.
        for (var i = 0; i < count; i++) list.Add(new IMFActivate(Marshal.ReadIntPtr(array, i * nint.Size)));
        Marshal.FreeCoTaskMem(array);
        return list;
    }

    private (IMFActivate, IMFTransform) Activate(List<IMFActivate> candidates, PixelSize size) {
        if (candidates.Count == 0) throw new InvalidOperationException("이 PC에서 HEVC 하드웨어 인코더를 찾지 못했어요");
        Exception? last = null;
        for (var i = 0; i < candidates.Count; i++) {
            IMFTransform? t = null;
            try {
                t = candidates[i].ActivateObject<IMFTransform>();
                Configure(t, size);
                // Untried candidates are disposed here, and failed ones were already disposed in
                // the catch, so only the returned activate survives.
                for (var j = i + 1; j < candidates.Count; j++) candidates[j].Dispose();
                return (candidates[i], t);
            } catch (Exception ex) when (ex is SharpGenException or InvalidOperationException) {
                // Only COM and configuration errors move on to the next candidate; any other
                // exception escapes at once.
                last = ex;
                t?.Dispose();
                // Shuts down what activation created before the wrapper itself is released.
                candidates[i].ShutdownObject();
                candidates[i].Dispose();
            }
        }
        // Reports the HResult of the last failed candidate in hex, or empty if last is null.
        throw new InvalidOperationException($"HEVC 인코더를 설정하지 못했어요 ({last?.HResult:X8})");
    }

    private void Configure(IMFTransform encoder, PixelSize size) {
        // Synchronous MFTs are rejected because this class is driven by NeedInput and HaveOutput
        // events. An async MFT must be unlocked before it accepts further calls.
        using (var attrs = encoder.Attributes)
            if (MediaFactory.MFGetAttributeUInt32(attrs, TransformAttributeKeys.TransformAsync, 0) == 0)
                throw new InvalidOperationException("동기 인코더는 쓰지 않는다");
            else attrs.Set(TransformAttributeKeys.TransformAsyncUnlock, 1).CheckError();

        // Passes the device manager's native pointer so the encoder accepts the DXGI surface
        // samples built in TrySubmit.
        encoder.ProcessMessage(TMessageType.SetD3DManager, (nuint)manager.NativePointer);

        // CBR + low latency; rate control + bitrate are set while the encoder is idle
        using (var api = CodecApi.From(encoder)) {
            // The null-conditional calls let an encoder without a codec API still be configured,
            // just with its own defaults.
            api?.SetBool(CodecApi.LowLatencyMode, true);
            api?.SetUInt(CodecApi.RateControlMode, 0);       // eAVEncCommonRateControlMode_CBR
            api?.SetUInt(CodecApi.MeanBitRate, BitRate);
            api?.SetUInt(CodecApi.BPictureCount, 0);         // no B frames
            api?.SetUInt(CodecApi.GopSize, GopFrames);
        }

        // The output type is set before the input type, which is then built from what the encoder
        // offers.
        using (var output = MediaFactory.MFCreateMediaType()) {
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
            output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Hevc).CheckError();
            output.Set(MediaTypeAttributeKeys.AvgBitrate, BitRate).CheckError();
            output.Set(MediaTypeAttributeKeys.Mpeg2Profile, HevcMain).CheckError();
            SetVideoFormat(output, size);
            encoder.SetOutputType(0, output, 0);
        }
        // Prefers the encoder's own NV12 input type, then overwrites its format fields so they
        // match the output type.
        using var input = FindInputType(encoder) ?? MediaFactory.MFCreateMediaType();
        input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12).CheckError();
        SetVideoFormat(input, size);
        encoder.SetInputType(0, input, 0);
    }

    private static void SetVideoFormat(IMFMediaType type, PixelSize size) {
        // Both types get identical size, rate and colour fields, so input and output agree.
        MediaFactory.MFSetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, (uint)size.Width, (uint)size.Height).CheckError();
        // RefreshRate/1 must agree with FrameDuration.
        MediaFactory.MFSetAttributeRatio(type, MediaTypeAttributeKeys.FrameRate, DisplayGeometry.RefreshRate, 1).CheckError();
        type.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceProgressive).CheckError();
        type.Set(MediaTypeAttributeKeys.VideoPrimaries, PrimariesBt709).CheckError();
        type.Set(MediaTypeAttributeKeys.TransferFunction, TransferBt709).CheckError();
        type.Set(MediaTypeAttributeKeys.YuvMatrix, MatrixBt709).CheckError();
        type.Set(MediaTypeAttributeKeys.VideoNominalRange, NominalRange16To235).CheckError();
    }

    private static IMFMediaType? FindInputType(IMFTransform encoder) {
        // Walks the available types by index until GetInputAvailableType throws at the end of the
        // list. It returns the first NV12 type or null, and disposes each non-matching type.
        for (var i = 0; ; i++) {
            IMFMediaType type;
            try {
                type = encoder.GetInputAvailableType(0, i);
            } catch (SharpGenException) { return null; }
            if (type.GetGUID(MediaTypeAttributeKeys.Subtype) == VideoFormatGuids.NV12) return type;
            type.Dispose();
        }
    }

    /// <summary>캡처 스레드가 호출한다. <c>false</c> 면 이번 틱은 드롭된다.</summary>
    public bool TrySubmit(ID3D11Texture2D texture, ulong ptsMicros, bool forceKeyframe) {
        // Once Dispose has set stopping, frames are refused without touching the credit.
        if (stopping) return false;
        // credit first: only submit when the encoder has asked for input
        int credit;
        // The credit is taken only if no other thread changed it in between, so it never drops
        // below zero. E.g. with credit 1, one caller gets it and submits, and the next sees 0 and
        // drops its frame.
        do {
            credit = Volatile.Read(ref inputCredit);
            if (credit <= 0) return false; // fell behind — drop this tick
        } while (Interlocked.CompareExchange(ref inputCredit, credit - 1, credit) != credit);
        // The keyframe request is set on the encoder before this frame's ProcessInput.
        if (forceKeyframe) codecApi?.SetUInt(CodecApi.ForceKeyFrame, 1);
        using var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, texture, 0, false);
        // If the surface buffer exposes a 2D interface, its contiguous length becomes the buffer's
        // current length.
        using (var buffer2D = buffer.QueryInterfaceOrNull<IMF2DBuffer>())
            if (buffer2D is not null) buffer.CurrentLength = buffer2D.ContiguousLength;
        var sample = MediaFactory.MFCreateSample();
        try {
            sample.AddBuffer(buffer);
            // E.g. 16,667 µs becomes 166,670 units.
            sample.SampleTime = (long)ptsMicros * 10; // µs → 100 ns units
            sample.SampleDuration = FrameDuration;
            try {
                transform.ProcessInput(0, sample, 0);
                return true;
            } catch (SharpGenException) { // rejected — frame skipped; the encoder asks for no new input in its place
                // Giving the credit back keeps the count equal to the unanswered NeedInput events.
                Interlocked.Increment(ref inputCredit);
                return false;
            }
        } finally {
            // The sample wrapper is released on every path, whether it was accepted or rejected.
            sample.Dispose();
        }
    }

    /// <summary>비동기 MFT 펌프: NeedInput 은 입력 크레딧 하나, HaveOutput 은 출력 1개.</summary>
    private void EventLoop() {
        while (!stopping) {
            IMFMediaEvent evt;
            try {
                // Blocks until the next event. Once Dispose shuts the transform down this throws,
                // and the stopping check keeps that from being reported.
                evt = events.GetEvent(0);
            } catch (SharpGenException e) {
                if (!stopping) onFailure($"인코더가 멈췄어요 ({e.HResult:X8})");
                break;
            }
            // Event types other than the two below are disposed and ignored.
            using (evt) switch (evt.EventType) {
                case MediaEventTypes.TransformNeedInput:
                    Interlocked.Increment(ref inputCredit);
                    break;
                case MediaEventTypes.TransformHaveOutput:
                    if (!DrainOne()) return; // fatal, already reported
                    break;
            }
        }
    }

    private bool DrainOne() {
        IMFSample? sample = null;
        if (!providesSamples) {
            sample = MediaFactory.MFCreateSample();
            using var buffer = MediaFactory.MFCreateMemoryBuffer(outputBufferSize);
            sample.AddBuffer(buffer);
        }
        // ProcessOutput receives either the sample built above or null, in which case the encoder
        // fills in its own.
        var data = new OutputDataBuffer { StreamID = 0, Sample = sample };
        // The result is inspected as a code rather than thrown, so stream change and
        // need-more-input are handled below.
        var result = transform.ProcessOutput(ProcessOutputFlags.None, 1, ref data, out _);
        var produced = data.Sample;
        // The event collection returned with the output is not used and is released at once.
        data.Events?.Dispose();
        try {
            // Accepts the encoder's first offered output type. Cached headers are dropped because
            // the new stream's parameter sets may differ.
            if (result.Code == StreamChange) { // output type renegotiated mid-stream
                using var type = transform.GetOutputAvailableType(0, 0);
                transform.SetOutputType(0, type, 0);
                headerSets = Array.Empty<byte[]>();
                return true;
            }
            // A HaveOutput with nothing ready is not treated as an error.
            if (result.Code == NeedMoreInput) return true;
            if (result.Failure) {
                if (!stopping) onFailure($"인코딩에 실패했어요 ({result.Code:X8})");
                return false;
            }
            // Output arriving after stopping is dropped, but it is still released in finally.
            if (produced is null || stopping) return true;
            Deliver(produced);
            return true;
        } finally {
            // Native pointers are compared because ProcessOutput may return a different wrapper
            // object for the same sample.
            if (produced is not null && sample is not null && produced.NativePointer == sample.NativePointer) {
                // the encoder handed back the sample we passed in (same pointer, possibly another wrapper) —
                // detach the extra wrapper so the native object is released only once
                if (!ReferenceEquals(produced, sample)) produced.NativePointer = nint.Zero;
                sample.Dispose();
            } else {
                // Distinct objects, or a null on either side, are each released on their own.
                produced?.Dispose();
                sample?.Dispose();
            }
        }
    }

    private void Deliver(IMFSample sample) {
        byte[] elementary;
        // Merges all buffers into one so the encoded bytes can be copied in a single call while
        // locked.
        using (var flat = sample.ConvertToContiguousBuffer()) {
            flat.Lock(out var data, out _, out var length);
            try {
                elementary = new byte[length];
                Marshal.Copy(data, elementary, 0, length);
            } finally {
                flat.Unlock();
            }
        }
        var unit = HevcAnnexB.Convert(elementary);
        // key frames without inline VPS/SPS/PPS borrow them from the output type's sequence header
        if (unit.IsKeyframe && unit.ParameterSets.Count == 0) {
            // Read once, then reused until a stream change clears it.
            if (headerSets.Count == 0) headerSets = ReadSequenceHeader();
            unit = unit with { ParameterSets = headerSets };
        }
        // SampleTime is in 100 ns units, so dividing by 10 restores µs, and negative values clamp
        // to 0. E.g. 166,670 becomes 16,667.
        onOutput(unit, (ulong)Math.Max(0, sample.SampleTime / 10));
    }

    private IReadOnlyList<byte[]> ReadSequenceHeader() {
        try {
            using var type = transform.GetOutputCurrentType(0);
            // Runs the sequence header blob through the same Annex B conversion to extract its
            // parameter sets. A missing type or blob throws and yields an empty list, so the
            // keyframe goes out without them.
            return HevcAnnexB.Convert(type.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader)).ParameterSets;
        } catch (SharpGenException) {
            return Array.Empty<byte[]>();
        }
    }

    public void Dispose() {
        // Set first so TrySubmit and the event thread stop, and errors caused by the shutdown are
        // not reported.
        stopping = true;
        try {
            transform.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero);
            transform.ProcessMessage(TMessageType.NotifyEndStreaming, UIntPtr.Zero);
        } catch (SharpGenException) { /* already failed */ }
        MediaFactory.MFShutdownObject(transform); // idempotent
        activate.ShutdownObject();                // HW lock held since activation until this
        // Waits at most 2 s for the event loop to leave after shutdown unblocks GetEvent, before
        // the wrappers it uses are released.
        eventThread.Join(TimeSpan.FromSeconds(2));
        // Releases run roughly in reverse order of acquisition, with the manager last because the
        // transform was given its pointer.
        codecApi?.Dispose();
        events.Dispose();
        transform.Dispose();
        activate.Dispose();
        manager.Dispose();
    }
}
