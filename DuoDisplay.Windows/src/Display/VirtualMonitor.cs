/*
 * Brings up one virtual monitor at the plan's pixel size and takes it down again, by editing the
 * driver's XML settings and asking the driver over its named pipe to reload them. Attach writes a
 * count of one with a single resolution, reloads, and polls the desktop until the driver's monitor
 * offers that size; it then sets the mode and the scale. Detach writes a count of zero and reloads
 * only when that changed the file. Both hold one static lock, so an attach and a detach never
 * interleave their file writes and reloads. Problems the user has to act on surface as
 * VirtualMonitorException with a message shown as is.
 */
using System.IO.Pipes;
using System.Text;
using System.Xml.Linq;
using DuoDisplay.Core.Display;
using DuoDisplay.Core.Protocol;
using Microsoft.Win32;

namespace DuoDisplay.Windows.Display;

/// <summary>
/// Virtual Display Driver(IddCx)로 가상 모니터 하나를 붙이고 뗀다. 드라이버는 설정 파일
/// (vdd_settings.xml)의 모니터 수와 해상도를 읽고, 제어 파이프로 RELOAD_DRIVER를 받으면 그대로
/// 다시 만든다.
/// </summary>
internal static class VirtualMonitor
{
    private const string PipeName = "MTTVirtualDisplayPipe";
    private const string DriverKey = @"SOFTWARE\MikeTheTech\VirtualDisplayDriver";
    private const string DefaultDirectory = @"C:\VirtualDisplayDriver";
    private const string SettingsFile = "vdd_settings.xml";
    /// <summary>The adapter's DeviceString, from the driver's INF.</summary>
    private const string AdapterName = "Virtual Display Driver";
    private static readonly TimeSpan AppearTimeout = TimeSpan.FromSeconds(8);
    private static readonly Lock gate = new();

    /// <summary>드라이버가 설정을 읽는 폴더: 레지스트리의 VDDPATH, 없으면 기본 폴더.</summary>
    public static string SettingsDirectory
    {
        get
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(DriverKey);
            // A missing key, a value that is not a string, or an empty string all fall back to the
            // default folder.
            return key?.GetValue("VDDPATH") is string { Length: > 0 } path ? path : DefaultDirectory;
        }
    }

    /// <summary>드라이버가 돌고 있으면 제어 파이프가 있다.</summary>
    public static bool DriverInstalled =>
        Directory.EnumerateFiles(@"\\.\pipe\").Any(pipe => string.Equals(Path.GetFileName(pipe), PipeName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shows one monitor offering the plan's pixel size, waits for it, sets its mode and its scale,
    /// and returns its GDI name (\\.\DISPLAYn).
    /// </summary>
    public static string Attach(DisplayPlan plan)
    {
        using (gate.EnterScope())
        {
            if (!DriverInstalled)
                throw new VirtualMonitorException("가상 모니터 드라이버가 없어요. 메뉴에서 Virtual Display Driver를 받아 설치해 주세요");
            // The size is read once, so the file, the wait and the mode change all use the same
            // value.
            var size = plan.PixelSize;
            try
            {
                // A count of one with a single resolution on offer, so the reloaded monitor has
                // only this size to choose.
                WriteSettings(1, size);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                throw new VirtualMonitorException("드라이버 설정 폴더에 쓰지 못했어요. 메뉴에서 '드라이버 설정 권한 열기'를 눌러 주세요");
            }
            catch (System.Xml.XmlException)
            {
                throw new VirtualMonitorException($"드라이버 설정 파일({SettingsFile})을 읽지 못했어요");
            }
            // The driver is told to reread the file; a pipe that can't be reached within two
            // seconds ends up as a VirtualMonitorException.
            Reload();

            // Waiting for the size as well as the monitor passes over a monitor that still offers
            // only its earlier resolutions.
            var name = WaitForMonitor(size) ?? throw new VirtualMonitorException("가상 모니터가 나타나지 않았어요. 드라이버를 확인해 주세요");
            SetMode(name, size);
            // The scale is passed in percent, so a backing scale of 2 asks for 200.
            SetScale(name, DisplayGeometry.BackingScale * 100);
            return name;
        }
    }

    /// <summary>Leaves the driver with no monitor; never throws.</summary>
    public static void Detach()
    {
        using (gate.EnterScope())
        {
            try
            {
                // Returns without a reload when the file already says zero monitors, so a second
                // Detach does not reload the driver again.
                if (!DriverInstalled || !WriteSettings(0, null)) return;
                Reload();
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or TimeoutException
                                          or VirtualMonitorException or System.Xml.XmlException)
            {
                // 떼지 못해도 다음 Attach가 설정을 다시 쓴다.
            }
        }
    }

    /// <summary>
    /// Sets the monitor count and, with a size, the one resolution on offer; the file's other
    /// settings stay. False when the file already said so.
    /// </summary>
    private static bool WriteSettings(int count, PixelSize? size)
    {
        // The folder is looked up on every call, so a changed VDDPATH takes effect.
        var path = Path.Combine(SettingsDirectory, SettingsFile);
        var existed = File.Exists(path);
        // A missing file starts from an empty root; an existing file that is not valid XML throws
        // XmlException, which Attach turns into its own message.
        var document = existed ? XDocument.Load(path) : new XDocument(new XElement("vdd_settings"));
        var root = document.Root!;
        // Serialised before the edit, so that comparing the text afterwards shows whether anything
        // changed.
        var before = document.ToString();

        // Child creates any missing element, so monitors/count exists after this even in a new
        // file.
        Child(Child(root, "monitors"), "count").Value = count.ToString();
        if (size is { } pixels)
        {
            var resolutions = Child(root, "resolutions");
            // Every earlier resolution is removed, so the driver is left offering exactly one.
            resolutions.RemoveNodes();
            resolutions.Add(new XElement("resolution",
                new XElement("width", pixels.Width),
                new XElement("height", pixels.Height),
                new XElement("refresh_rate", DisplayGeometry.RefreshRate)));
        }
        // A file that did not exist is always written, even when nothing was edited.
        if (existed && document.ToString() == before) return false;
        // The folder may not exist yet when the file is new.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        document.Save(path);
        return true;
    }

    /// <summary>
    /// Returns the first child with this name, or adds an empty one at the end and returns that.
    /// </summary>
    private static XElement Child(XElement parent, string name)
    {
        var child = parent.Element(name);
        if (child is null)
        {
            child = new XElement(name);
            parent.Add(child);
        }
        return child;
    }

    // The driver reads one UTF-16 command a connection.
    private static void Reload()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            // Connect waits up to 2000 ms; the TimeoutException it then throws becomes a
            // VirtualMonitorException.
            pipe.Connect(2000);
            // Encoding.Unicode.GetBytes gives little-endian UTF-16 with no byte-order mark and no
            // terminating zero.
            pipe.Write(Encoding.Unicode.GetBytes("RELOAD_DRIVER"));
            pipe.Flush();
        }
        catch (Exception e) when (e is TimeoutException or IOException)
        {
            throw new VirtualMonitorException("가상 모니터 드라이버에 연결하지 못했어요");
        }
    }

    // The driver's monitor, once it is part of the desktop and offers the new size.
    private static string? WaitForMonitor(PixelSize size)
    {
        // The loop is do-while, so at least one scan runs; with a 250 ms sleep before each scan,
        // at most 32 scans fit in eight seconds.
        var deadline = DateTime.UtcNow + AppearTimeout;
        do
        {
            Thread.Sleep(250);
            var device = DisplayApi.DisplayDevice.Create();
            // Each index gets a fresh struct with Cb set, as EnumDisplayDevices requires.
            for (uint i = 0; DisplayApi.EnumDisplayDevices(null, i, ref device, 0); i++, device = DisplayApi.DisplayDevice.Create())
            {
                // The attached flag and the adapter description pick the driver's monitor out from
                // the physical ones; when several match, the lowest index wins.
                if ((device.StateFlags & DisplayApi.AttachedToDesktop) != 0
                    && device.DeviceString.Contains(AdapterName, StringComparison.OrdinalIgnoreCase)
                    && Offers(device.DeviceName, size))
                    return device.DeviceName;
            }
        } while (DateTime.UtcNow < deadline);
        return null;
    }

    private static bool Offers(string name, PixelSize size)
    {
        var mode = DisplayApi.DevMode.Create();
        // Walks the mode list from index 0 until EnumDisplaySettings returns false; the refresh
        // rate is not compared.
        for (var i = 0; DisplayApi.EnumDisplaySettings(name, i, ref mode); i++)
        {
            if (mode.PelsWidth == size.Width && mode.PelsHeight == size.Height) return true;
        }
        return false;
    }

    private static void SetMode(string name, PixelSize size)
    {
        var mode = DisplayApi.DevMode.Create();
        // Starts from the current mode, so the members not named in Fields keep their values.
        if (!DisplayApi.EnumDisplaySettings(name, DisplayApi.EnumCurrentSettings, ref mode))
            throw new VirtualMonitorException("가상 모니터의 화면 설정을 읽지 못했어요");
        mode.PelsWidth = (uint)size.Width;
        mode.PelsHeight = (uint)size.Height;
        mode.DisplayFrequency = DisplayGeometry.RefreshRate;
        // Only width, height and frequency are flagged, so position and orientation stay as they
        // are.
        mode.Fields = DisplayApi.FieldsPelsWidth | DisplayApi.FieldsPelsHeight | DisplayApi.FieldsDisplayFrequency;
        // Any result other than success, including one that asks for a restart, is treated as
        // failure.
        if (DisplayApi.ChangeDisplaySettingsEx(name, ref mode, 0, DisplayApi.UpdateRegistry, 0) != DisplayApi.ChangeSuccessful)
            throw new VirtualMonitorException($"가상 모니터를 {size}로 맞추지 못했어요");
    }

    // The scale goes through display-config in steps relative to the recommended one.
    private static void SetScale(string name, int percent)
    {
        // Scaling is best effort: any display-config failure returns without an error and leaves
        // the scale as it was.
        if (DisplayApi.GetDisplayConfigBufferSizes(DisplayApi.OnlyActivePaths, out var pathCount, out var modeCount) != 0) return;
        var paths = new DisplayApi.PathInfo[pathCount];
        var modes = new DisplayApi.ModeInfo[modeCount];
        if (DisplayApi.QueryDisplayConfig(DisplayApi.OnlyActivePaths, ref pathCount, paths, ref modeCount, modes, 0) != 0) return;
        // QueryDisplayConfig may fill fewer paths than the size call reported, so only the
        // returned count is walked.
        foreach (var path in paths.AsSpan(0, (int)pathCount))
        {
            // 84 is the request's byte size: the 20-byte header plus 32 UTF-16 characters of name.
            var source = new DisplayApi.SourceDeviceName { Header = Header(DisplayApi.GetSourceName, 84, path) };
            if (DisplayApi.DisplayConfigGetDeviceInfo(ref source) != 0
                || !string.Equals(source.ViewGdiDeviceName, name, StringComparison.OrdinalIgnoreCase)) continue;

            // 32 bytes is the header plus three ints; the 24 below is the header plus one int.
            var scale = new DisplayApi.DpiScaleGet { Header = Header(DisplayApi.GetDpiScale, 32, path) };
            if (DisplayApi.DisplayConfigGetDeviceInfo(ref scale) != 0) return;
            // Nothing is written when the monitor is already at the requested percent.
            if (DpiScale.CurrentPercent(scale.MinScaleRel, scale.CurScaleRel) == percent) return;
            // When no relative step reaches the percent, the scale is left alone.
            if (DpiScale.RelativeStep(percent, scale.MinScaleRel, scale.MaxScaleRel) is not { } step) return;
            var set = new DisplayApi.DpiScaleSet { Header = Header(DisplayApi.SetDpiScale, 24, path), ScaleRel = step };
            DisplayApi.DisplayConfigSetDeviceInfo(ref set);
            return;
        }
    }

    /// <summary>
    /// Each request is addressed by the path's source adapter and source id.
    /// </summary>
    private static DisplayApi.DeviceInfoHeader Header(int type, uint size, DisplayApi.PathInfo path) =>
        new() { Type = type, Size = size, AdapterId = path.SourceAdapterId, Id = path.SourceId };
}
