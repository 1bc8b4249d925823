/*
 * Runs Program.Run and writes startup, normal exit and any failure to StartupLog; if startup
 * throws, it shows a native error box pointing to the log.
 */
using System.Runtime.InteropServices;
namespace Jalralia;
public static class Bootstrap
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int MessageBoxW(nint owner, string text, string title, uint type);
    /// <summary>
    /// The handler logs exceptions the catch cannot see, such as those on other threads; 0x10
    /// requests an error icon.
    /// </summary>
    [STAThread] public static void Main() { StartupLog.Record("Starting Jalralia 0.9.0. " + Environment.OSVersion + "; " + RuntimeInformation.ProcessArchitecture); AppDomain.CurrentDomain.UnhandledException += (_, e) => StartupLog.Record("Unhandled exception: " + e.ExceptionObject); try { Program.Run(); StartupLog.Record("Jalralia exited normally."); } catch (Exception e) { StartupLog.Record(e.ToString()); MessageBoxW(0, "Jalralia could not start.\n\n" + e.Message + "\n\nStartup details were written to Data\\startup.log (or Jalralia-startup.log in your temporary folder if Data is not writable).", "Jalralia startup error", 0x10); } }
}
