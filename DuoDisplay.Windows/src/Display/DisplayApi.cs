/*
 * Declares the user32 entry points, constants and interop structs that the virtual monitor code
 * uses. With them it enumerates display devices and their modes, changes a mode, reads the cursor
 * position, and goes through display-config for source names and scale. Struct layouts are fixed
 * to mirror the native structures so the marshaller can copy them field for field. The Create
 * helpers fill in the size member, which the Win32 calls read before they do anything else.
 */
using System.Runtime.InteropServices;

namespace DuoDisplay.Windows.Display;

/// <summary>
/// user32 의 디스플레이 장치·모드·display-config 호출. 가상 모니터와 커서 추적이 함께 쓴다.
/// </summary>
internal static class DisplayApi
{
    /// <summary>
    /// Passed as the mode number to EnumDisplaySettings to read the mode in use, not an entry from
    /// the mode list.
    /// </summary>
    public const int EnumCurrentSettings = -1;
    public const uint AttachedToDesktop = 0x1;              // DISPLAY_DEVICE_ATTACHED_TO_DESKTOP
    /// <summary>
    /// Bits for DevMode.Fields that name which members ChangeDisplaySettingsEx applies; SetMode
    /// sets exactly these three.
    /// </summary>
    public const uint FieldsPelsWidth = 0x80000, FieldsPelsHeight = 0x100000, FieldsDisplayFrequency = 0x400000;
    /// <summary>
    /// Makes a mode change persist in the registry as well as take effect now.
    /// </summary>
    public const uint UpdateRegistry = 0x1;                 // CDS_UPDATEREGISTRY
    public const int ChangeSuccessful = 0;                  // DISP_CHANGE_SUCCESSFUL
    public const uint OnlyActivePaths = 0x2;                // QDC_ONLY_ACTIVE_PATHS
    public const int GetSourceName = 1;                     // DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME
    // Undocumented types behind Settings' scale list: relative steps from the recommended scale.
    public const int GetDpiScale = -3, SetDpiScale = -4;

    /// <summary>
    /// CharSet.Unicode makes each fixed string 32 UTF-16 units, as in the wide DEVMODE; the
    /// sequential layout means the field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        /// <summary>
        /// Size must hold the struct's own size before any call; Create sets it and leaves
        /// DriverExtra at zero, so no driver-private bytes follow.
        /// </summary>
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;                    // display half of the union: dmPosition
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;

        /// <summary>
        /// Every call starts from a fresh struct with Size set, because the API reads it to tell
        /// which layout it was handed.
        /// </summary>
        public static DevMode Create() => new() { DeviceName = "", FormName = "", Size = (ushort)Marshal.SizeOf<DevMode>() };
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DisplayDevice
    {
        public uint Cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;

        /// <summary>
        /// Cb must be set on each struct given to EnumDisplayDevices; WaitForMonitor makes a new
        /// one for every index.
        /// </summary>
        public static DisplayDevice Create() => new() { Cb = (uint)Marshal.SizeOf<DisplayDevice>() };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>DISPLAYCONFIG_PATH_INFO; only the source adapter and id are read.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    public struct PathInfo
    {
        /// <summary>
        /// Size 72 reserves the whole native path entry so array elements line up; only the first
        /// twelve bytes are mapped to fields.
        /// </summary>
        [FieldOffset(0)] public Luid SourceAdapterId;
        [FieldOffset(8)] public uint SourceId;
    }

    /// <summary>DISPLAYCONFIG_MODE_INFO, only passed through.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct ModeInfo
    {
        /// <summary>
        /// Size 64 keeps each array element as long as the native mode entry; the contents are
        /// never read.
        /// </summary>
        [FieldOffset(0)] public uint InfoType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceInfoHeader
    {
        /// <summary>
        /// Type is the request kind, including the negative undocumented ones; Size is the byte
        /// length of the whole request struct, header included.
        /// </summary>
        public int Type;
        public uint Size;
        public Luid AdapterId;
        public uint Id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SourceDeviceName
    {
        public DeviceInfoHeader Header;
        /// <summary>
        /// Comes back as the \\.\DISPLAYn name, which SetScale compares with the name Attach found.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string ViewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DpiScaleGet
    {
        public DeviceInfoHeader Header;
        /// <summary>
        /// Steps relative to the recommended scale; DpiScale converts them to percent and back.
        /// </summary>
        public int MinScaleRel, CurScaleRel, MaxScaleRel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DpiScaleSet
    {
        public DeviceInfoHeader Header;
        public int ScaleRel;
    }

    /// <summary>
    /// With a null device, adapters are enumerated by index until the call returns false.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice displayDevice, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int ChangeDisplaySettingsEx(string deviceName, ref DevMode devMode, nint hwnd, uint flags, nint param);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetPhysicalCursorPos(out Point point);

    /// <summary>
    /// Sizes the arrays that QueryDisplayConfig fills; both calls return zero on success.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    /// <summary>
    /// The counts go in as the array lengths and come back as the number of entries filled, which
    /// may be fewer.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] PathInfo[] paths,
                                                ref uint modeCount, [Out] ModeInfo[] modes, nint topologyId);

    /// <summary>
    /// One overload for each request struct, so each is marshalled by ref with its own layout and
    /// size.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int DisplayConfigGetDeviceInfo(ref SourceDeviceName request);

    [DllImport("user32.dll")]
    public static extern int DisplayConfigGetDeviceInfo(ref DpiScaleGet request);

    [DllImport("user32.dll")]
    public static extern int DisplayConfigSetDeviceInfo(ref DpiScaleSet request);
}
