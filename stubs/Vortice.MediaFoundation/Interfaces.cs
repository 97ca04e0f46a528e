// Stand-in COM types of the Media Foundation binding (see MediaFactory.cs).
using SharpGen.Runtime;
using static Vortice.MediaFoundation.MediaFactory;

namespace Vortice.MediaFoundation;

/// <summary>An attribute store kept in memory.</summary>
public class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    private readonly Dictionary<Guid, object> items = new();

    public Result Set(Guid key, int value) => Store(key, (uint)value);
    public Result Set(Guid key, uint value) => Store(key, value);
    public Result Set(Guid key, Guid value) => Store(key, value);
    public Result SetBlob(Guid key, byte[] value) => Store(key, value.ToArray());
    public Guid GetGUID(Guid key) => (Guid)Item(key);
    public byte[] GetBlob(Guid key) => ((byte[])Item(key)).ToArray();

    private Result Store(Guid key, object value)
    {
        lock (items) items[key] = value;
        return Result.Ok;
    }

    /// <summary>
    /// A missing key throws with E_FAIL, and a value of another type throws InvalidCastException.
    /// Media Foundation reports MF_E_ATTRIBUTENOTFOUND and MF_E_INVALIDTYPE instead.
    /// </summary>
    private object Item(Guid key)
    {
        lock (items)
            return items.TryGetValue(key, out var value) ? value : throw new SharpGenException(Result.Fail);
    }
}

public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

public class IMFDXGIDeviceManager(nint nativePtr) : ComObject(nativePtr)
{
    /// <summary>
    /// Accepts any device and keeps none, whereas the real manager holds the Direct3D device for
    /// the transforms to share.
    /// </summary>
    public Result ResetDevice(ComObject device) => Result.Ok;
}

public class IMFActivate(nint nativePtr) : IMFAttributes(nativePtr)
{
    public T ActivateObject<T>() where T : ComObject => throw NotHere();
    public void ShutdownObject() => throw NotHere();
}

public class IMFTransform(nint nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes Attributes => throw NotHere();
    public void ProcessMessage(TMessageType message, nuint param) => throw NotHere();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId) => throw NotHere();
    public IMFMediaType GetInputAvailableType(int inputStreamId, int typeIndex) => throw NotHere();
    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex) => throw NotHere();
    public IMFMediaType GetOutputCurrentType(int outputStreamId) => throw NotHere();
    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) => throw NotHere();
    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) => throw NotHere();
    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw NotHere();
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status) => throw NotHere();
}

public class IMFMediaEventGenerator(nint nativePtr) : ComObject(nativePtr)
{
    public IMFMediaEvent GetEvent(int flags) => throw NotHere();
}

public class IMFMediaEvent(nint nativePtr) : IMFAttributes(nativePtr)
{
    public MediaEventTypes EventType => throw NotHere();
}

public class IMFSample(nint nativePtr) : IMFAttributes(nativePtr)
{
    public long SampleTime { get => throw NotHere(); set => throw NotHere(); }
    public long SampleDuration { get => throw NotHere(); set => throw NotHere(); }
    public void AddBuffer(IMFMediaBuffer buffer) => throw NotHere();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw NotHere();
}

public class IMFMediaBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public int CurrentLength { get => throw NotHere(); set => throw NotHere(); }
    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw NotHere();
    public void Unlock() => throw NotHere();
}

public class IMF2DBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public int ContiguousLength => throw NotHere();
}

public class IMFCollection(nint nativePtr) : ComObject(nativePtr);
