// Stand-in for the Vortice.MediaFoundation binding, which is not served here; Media Foundation and
// its hardware encoders exist only on Windows. It stands for a Windows machine with no hardware
// HEVC encoder: start-up, the device manager, attribute stores and the two encoder enumerations
// succeed and find nothing; every other member throws PlatformNotSupportedException.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion) => Result.Ok;

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => new(nint.Zero);

    public static IMFAttributes MFCreateAttributes(uint initialSize) => new(nint.Zero);

    public static Result MFTEnum2(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType,
                                  IMFAttributes? attributes, out nint activates, out uint count) =>
        MFTEnumEx(category, flags, inputType, outputType, out activates, out count);

    public static Result MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType,
                                   out nint activates, out uint count)
    {
        activates = nint.Zero;
        count = 0;
        return Result.Ok;
    }

    public static IMFMediaType MFCreateMediaType() => throw NotHere();

    public static IMFSample MFCreateSample() => throw NotHere();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw NotHere();

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresourceIndex, bool bottomUpWhenLinear) => throw NotHere();

    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height) => throw NotHere();

    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator) => throw NotHere();

    public static uint MFGetAttributeUInt32(IMFAttributes attributes, Guid key, uint defaultValue) => throw NotHere();

    public static void MFShutdownObject(ComObject unknown) => throw NotHere();

    internal static PlatformNotSupportedException NotHere() => new("Media Foundation은 Windows에만 있어요");
}
