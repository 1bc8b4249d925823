using System.Runtime.InteropServices;

namespace Jalralia;

/// <summary>
/// The user32 calls behind the global capture shortcuts and per-monitor DPI awareness. The rules
/// for which keys are allowed live in Jalralia.Core; this class only reaches Windows.
/// </summary>
internal static class Native
{
    /// <summary>Posted to the registering window; wParam carries the hotkey id.</summary>
    public const int WM_HOTKEY = 0x0312;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>Takes a DPI_AWARENESS_CONTEXT handle; -4 is per-monitor v2.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
}
