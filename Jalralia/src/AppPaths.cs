using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalralia;

public static class AppPaths
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length, StringBuilder? name);

    // Packaged (MSIX) builds must not write into the read-only install folder.
    // Unpackaged builds keep using the folder beside the executable.
    public static string DataDirectory
    {
        get
        {
            var packaged = false;
            if (OperatingSystem.IsWindows())
            {
                uint len = 0;
                var r = GetCurrentPackageFullName(ref len, null);
                // Error 122 means a package name exists but the empty buffer was too small, so
                // both results mean the process is packaged.
                packaged = r == 122 /*INSUFFICIENT_BUFFER*/ || r == 0 /*ERROR_SUCCESS*/;
            }
            return packaged
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalralia", "Data")
                : Path.Combine(AppContext.BaseDirectory, "Data");
        }
    }
}
