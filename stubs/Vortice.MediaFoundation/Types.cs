// Stand-in constants and structures of the Media Foundation binding (see MediaFactory.cs), with
// the Windows SDK's values.
namespace Vortice.MediaFoundation;

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>
/// Lacks the alignment field of MFT_OUTPUT_STREAM_INFO and keeps only the flags and the size.
/// </summary>
public struct OutputStreamInfo
{
    public MftOutputStreamFlags Flags;
    public int Size;
}

/// <summary>
/// Lacks the status field that MFT_OUTPUT_DATA_BUFFER carries between the sample and the events.
/// </summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public IMFCollection? Events;
}

[Flags]
public enum MftOutputStreamFlags
{
    ProvidesSamples = 0x100,
    CanProvideSamples = 0x200,
}

[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

public enum TMessageType
{
    SetD3DManager = 0x2,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndStreaming = 0x10000001,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid Hevc = new("43564548-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class TransformAttributeKeys
{
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid VideoPrimaries = new("dbfbe4d7-0740-4ee0-8192-850ab0e21935");
    public static readonly Guid TransferFunction = new("5fb0fce9-be5c-4935-a811-ec838f8eed93");
    public static readonly Guid YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    public static readonly Guid VideoNominalRange = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
    public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
}
