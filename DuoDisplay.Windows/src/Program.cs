/*
 * Starts the tray app at most once per session: a second launch sees the named local mutex already
 * owned and exits.
 */
using DuoDisplay.Windows.App;
namespace DuoDisplay.Windows;
internal static class Program {
    [STAThread]
    private static void Main() {
        using var mutex = new Mutex(true, @"Local\studio.welrinex.duodisplay", out var owns);
        if (!owns) return;
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApp());
    }
}
