using System.IO;

namespace Jalralia;

/// <summary>
/// Plain text log of start-up and failures. It runs before WPF loads, from catch blocks and from
/// the unhandled-exception hook on any thread, so it uses no WPF types, takes a lock and never
/// throws: a log that cannot be written must not hide the error being logged.
/// </summary>
public static class StartupLog
{
    static readonly object gate = new();

    /// <summary>
    /// Appends one time-stamped entry to Data\startup.log; when Data cannot be written, to
    /// Jalralia-startup.log in the temporary folder, the two places the start-up error names.
    /// </summary>
    public static void Record(string message)
    {
        string entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}{Environment.NewLine}";
        lock (gate)
        {
            try
            {
                string directory = AppPaths.DataDirectory;
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "startup.log"), entry);
                return;
            }
            catch { }
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "Jalralia-startup.log"), entry); }
            catch { }
        }
    }
}
