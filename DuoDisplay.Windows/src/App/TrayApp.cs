using System.Diagnostics;
using DuoDisplay.Core.Protocol;
using DuoDisplay.Windows.Display;

namespace DuoDisplay.Windows.App;

/// <summary>
/// 작업표시줄 옆 알림 영역(트레이)의 아이콘 하나로 도는 프로그램. 화면은 없고, 아이폰이
/// 접속하면 화면을 만들고 연결이 끊기면 거두는 일만 한다: 본체인 Virtual Display Driver는
/// 손대지 않는 전제(없으면 이쪽에서 설치하지 않고 받는 곳을 알려준다).
/// 전용 창 없이 ApplicationContext로 메시지 펌프를 돌린다.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    private const string DriverUrl = "https://github.com/VirtualDrivers/Virtual-Display-Driver/releases";
    private const string AppleDevicesUrl = "ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K";

    private readonly NotifyIcon icon;
    private readonly StreamController controller;
    private readonly ToolStripMenuItem statusItem;
    private readonly ToolStripMenuItem hintItem;
    private readonly ToolStripMenuItem disconnectItem;

    public TrayApp()
    {
        statusItem = new ToolStripMenuItem
        {
            Enabled = false // 현재 상태를 보여 주는 줄이라 누르는 일이 없다
        };
        hintItem = new ToolStripMenuItem
        {
            Enabled = false,
            Visible = false
        };
        // 컨트롤러의 알림을 UI 스레드로 되돌리도록 현재 SynchronizationContext를 넘긴다.
        controller = new StreamController(
            SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
        disconnectItem = new ToolStripMenuItem("연결 끊기", null, (_, _) => controller.Disconnect());

        ContextMenuStrip menu = new();
        menu.Items.AddRange(
        [
            statusItem,
            hintItem,
            disconnectItem,
            new ToolStripSeparator(),
            // 드라이버는 설치하지 않고 받을 곳만 알려준다.
            new ToolStripMenuItem("Virtual Display Driver 받기", null, (_, _) => Open(DriverUrl)),
            new ToolStripMenuItem("드라이버 설정 권한 열기", null, (_, _) => GrantSettingsAccess()),
            new ToolStripMenuItem("케이블 연결용 Apple Devices 받기", null, (_, _) => Open(AppleDevicesUrl)),
            new ToolStripSeparator(),
            new ToolStripMenuItem("종료", null, (_, _) => ExitThread()),
        ]);
        // The status and hint are rebuilt each time the menu opens, so they show the controller's
        // current state.
        menu.Opening += (_, _) => Refresh();

        icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            ContextMenuStrip = menu,
            Visible = true
        };
        // The handler is subscribed before Start so that the first change is not missed.
        controller.Changed += Refresh;
        controller.Start();

        if (!VirtualMonitor.DriverInstalled)
        {
            icon.ShowBalloonTip(5000, DuoProtocol.DisplayName,
                "가상 모니터 드라이버가 없어요. 메뉴에서 Virtual Display Driver를 받아 설치해 주세요",
                ToolTipIcon.Warning);
        }
    }

    private void Refresh()
    {
        (string summary, bool busy) = controller.Current switch
        {
            StreamController.Status.Waiting => ("아이폰을 기다리는 중이에요", false),
            StreamController.Status.Connecting c => ($"{c.Peer}에 연결하는 중이에요", true),
            StreamController.Status.Streaming s =>
                ($"{s.Peer}에 {s.Plan.PointWidth} x {s.Plan.PointHeight}로 보내는 중이에요", true),
            StreamController.Status.Failed f => (f.Message, false),
            _ => ("멈춰 있어요", false),
        };
        statusItem.Text = summary;
        disconnectItem.Enabled = busy;
        // 케이블 연결에는 Apple Devices가 필요하다. 알릴 메시지가 없고 그 서비스도 없으면
        // 받아야 한다고 알린다.
        string? hint = controller.LastMessage
                       ?? (controller.CableServiceAvailable
                           ? null
                           : "케이블 연결은 Apple Devices 앱이 있어야 돼요");
        hintItem.Text = hint ?? "";
        hintItem.Visible = hint is not null;
        string tooltip = DuoProtocol.DisplayName + " · " + summary;
        // 알림 영역 아이콘의 설명은 127자로 자른다(그 이상은 예외).
        icon.Text = tooltip.Length <= 127 ? tooltip : tooltip[..127];
    }

    private static void GrantSettingsAccess()
    {
        try
        {
            // 시스템 언어에 관계없이 Users 그룹(BUILTIN\Users)을 가리키도록 SID로 넘긴다.
            ProcessStartInfo psi = new(@"icacls.exe",
                $"\"{VirtualMonitor.SettingsDirectory}\" /grant *S-1-5-32-545:(OI)(CI)M")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using Process? process = Process.Start(psi);
            process?.WaitForExit();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // UAC 취소 — 그대로 둔다
        }
    }

    private static void Open(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    private static Icon LoadIcon()
    {
        using Stream? stream = typeof(TrayApp).Assembly.GetManifestResourceStream("DuoDisplay.Windows.App.DuoDisplay.ico");
        // The resource name is the namespace plus the file name. If it is not found, the generic
        // application icon is used.
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }

    protected override void ExitThreadCore()
    {
        // 아이콘이 종료 동안 남아 있지 않도록 먼저 숨긴다.
        icon.Visible = false;
        // The controller is disposed before the icon so no late Changed event updates a disposed
        // icon.
        controller.Dispose();
        icon.Dispose();
        base.ExitThreadCore();
    }
}
