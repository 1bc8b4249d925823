/*
 * Starts the single-instance WPF application. A named mutex held for the whole run stops a second
 * copy from starting. Then the store is loaded, its saved canvas background and theme are applied,
 * and the home window runs. Because shutdown is explicit, the application keeps running after its
 * windows close until something calls Shutdown.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace Jalralia;

public static class Program
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Run()
    {
        try { Native.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
        using Mutex mutex = new(true, @"Local\Jalralia-Portable-01", out bool created);
        if (!created)
        {
            MessageBox.Show("Jalralia is already running. Open it from the system tray.", "Jalralia");
            return;
        }
        Application application = new()
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown
        };
        // UI-thread exceptions are logged and shown, and marking them handled keeps the
        // application running.
        application.DispatcherUnhandledException += (_, e) =>
        {
            StartupLog.Record(e.Exception.ToString());
            Ui.Error(e.Exception);
            e.Handled = true;
        };
        try
        {
            Store store = new();
            Ui.SetCanvasBackground(store.Settings.CanvasBackground);
            Ui.ApplyTheme(store.Settings.ThemeId);
            HomeWindow home = new HomeWindow(store);
            application.Run(home);
        }
        catch (Exception ex)
        {
            StartupLog.Record(ex.ToString());
            MessageBox.Show("Jalralia could not start. Extract the entire ZIP into "
                + "a writable folder such as C:\\SFTWR\\Jalralia.\n\n" + ex.Message, "Jalralia",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
