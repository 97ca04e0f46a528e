using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace DuoDisplay.Windows.Video;

/// <summary>
/// 인코더 MFT 의 ICodecAPI (strmif.h). 바인딩에 없는 인터페이스라 vtable 로 SetValue 만 부른다.
/// </summary>
internal sealed unsafe class CodecApi : IDisposable {
    public static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");  // CODECAPI_AVLowLatencyMode
    public static readonly Guid RateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423"); // CODECAPI_AVEncCommonRateControlMode
    public static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");     // CODECAPI_AVEncCommonMeanBitRate
    public static readonly Guid BPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");   // CODECAPI_AVEncMPVDefaultBPictureCount
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");         // CODECAPI_AVEncMPVGOPSize
    public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");   // CODECAPI_AVEncVideoForceKeyFrame

    private static readonly Guid IidCodecApi = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    // IUnknown (3), IsSupported, IsModifiable, GetParameterRange, GetParameterValues, GetDefaultValue, GetValue, SetValue
    private const int SetValueSlot = 9;
    private const ushort VtBool = 11, VtUI4 = 19;
    private const short VariantTrue = -1;

    private nint pointer;

    private CodecApi(nint pointer) => this.pointer = pointer;

    /// <summary>null when the transform has no ICodecAPI.</summary>
    public static CodecApi? From(IMFTransform transform) =>
        Marshal.QueryInterface(transform.NativePointer, in IidCodecApi, out var api) >= 0 && api != 0 ? new CodecApi(api) : null;

    public Result SetBool(Guid api, bool value) => SetValue(api, new Variant { Type = VtBool, Value = (ushort)(value ? VariantTrue : 0) });

    public Result SetUInt(Guid api, uint value) => SetValue(api, new Variant { Type = VtUI4, Value = (nint)value });

    private Result SetValue(Guid api, Variant value) {
        if (pointer == 0) throw new ObjectDisposedException(nameof(CodecApi));
        var setValue = (delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)(*(nint**)pointer)[SetValueSlot];
        return new Result(setValue(pointer, &api, &value));
    }

    public void Dispose() {
        if (pointer == 0) return;
        Marshal.Release(pointer);
        pointer = 0;
    }

    // VARIANT: vt and three reserved words, then the value union (two pointers wide for BRECORD).
    [StructLayout(LayoutKind.Sequential)]
    private struct Variant {
        public ushort Type;
        private ushort reserved1, reserved2, reserved3;
        public nint Value;
        private nint record;
    }
}
