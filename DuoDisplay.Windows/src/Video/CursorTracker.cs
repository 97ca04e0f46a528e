using DuoDisplay.Core.Cursor;
using DuoDisplay.Core.Protocol;
using DuoDisplay.Windows.Display;
using Message = DuoDisplay.Core.Protocol.Message;

namespace DuoDisplay.Windows.Video;

/// <summary>
/// 포인터 위치를 한 프레임마다 읽어 가상 모니터 안의 위치로 바꾸고, 달라졌을 때만 알린다
/// (모니터를 벗어나면 Hidden 한 번). 모양은 VideoPipeline 이 보낸다.
/// </summary>
internal sealed class CursorTracker : IDisposable {
    private readonly string gdiDeviceName;
    private readonly Action<Message.Cursor> onPosition;
    private readonly Thread thread;
    private volatile bool stopping;

    public CursorTracker(string gdiDeviceName, Action<Message.Cursor> onPosition) {
        this.gdiDeviceName = gdiDeviceName;
        this.onPosition = onPosition;
        thread = new Thread(Loop) { IsBackground = true, Name = "Duo 커서" };
    }

    public void Start() => thread.Start();

    public void Dispose() {
        stopping = true;
        if (thread.IsAlive) thread.Join();
    }

    private void Loop() {
        var period = TimeSpan.FromSeconds(1.0 / DisplayGeometry.RefreshRate);
        Message.Cursor? last = null;
        while (!stopping) {
            var position = Read();
            if (position != last) {
                last = position;
                onPosition(position);
            }
            Thread.Sleep(period);
        }
    }

    // Both the pointer and the monitor's desktop rect in physical pixels.
    private Message.Cursor Read() {
        var mode = DisplayApi.DevMode.Create();
        if (!DisplayApi.GetPhysicalCursorPos(out var point)
            || !DisplayApi.EnumDisplaySettings(gdiDeviceName, DisplayApi.EnumCurrentSettings, ref mode))
            return Message.Cursor.Hidden;
        return CursorGeometry.Position(point.X, point.Y, mode.PositionX, mode.PositionY, (int)mode.PelsWidth, (int)mode.PelsHeight);
    }
}
