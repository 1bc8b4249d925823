namespace Jalralia.Core;

/// <summary>
/// A global capture shortcut as RegisterHotKey takes it: modifier bits (Alt 1, Ctrl 2, Shift 4)
/// and a Win32 virtual-key code. The label is what the hub, its tooltips and Preferences show, and
/// Preferences saves that label back into settings.json, so Parse reads every label it writes.
/// </summary>
public sealed record CaptureShortcut(uint Modifiers, uint VirtualKey)
{
    public const uint Alt = 1, Control = 2, Shift = 4, Windows = 8;
    public const uint PrintScreen = 0x2C;

    /// <summary>Modifiers in the order Ctrl, Alt, Shift, then the key, e.g. "Ctrl+Shift+A".</summary>
    public string Label =>
        ((Modifiers & Control) != 0 ? "Ctrl+" : "") + ((Modifiers & Alt) != 0 ? "Alt+" : "") + ((Modifiers & Shift) != 0 ? "Shift+" : "")
        + (VirtualKey == PrintScreen ? "Print Screen" : ((char)VirtualKey).ToString());

    /// <summary>
    /// The rule the Shortcuts tab states: Print Screen works alone or with Ctrl, Alt and Shift;
    /// letters and digits need at least one of them. The Windows key is never accepted.
    /// </summary>
    internal static bool Allowed(uint modifiers, uint virtualKey) =>
        modifiers <= (Alt | Control | Shift)
        && (virtualKey == PrintScreen || (modifiers != 0 && virtualKey is >= '0' and <= '9' or >= 'A' and <= 'Z'));

    /// <summary>
    /// Reads a stored key: a legacy bare digit ("1", "2", "3" are the defaults) means Ctrl+Shift
    /// with that digit; anything else is a label such as "Alt+Print Screen". Returns null for a key
    /// that cannot be read or is not allowed, since settings.json may have been edited by hand.
    /// </summary>
    public static CaptureShortcut? Parse(string? key)
    {
        var text = key?.Trim() ?? "";
        if (text.Length == 1 && char.IsAsciiDigit(text[0])) return new(Control | Shift, text[0]);
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        uint modifiers = 0;
        // An unknown modifier word is read as the Windows bit, which Allowed refuses.
        foreach (var part in parts[..^1])
            modifiers |= part.ToUpperInvariant() switch { "CTRL" => Control, "ALT" => Alt, "SHIFT" => Shift, _ => Windows };
        var name = parts[^1];
        uint virtualKey = name.Equals("Print Screen", StringComparison.OrdinalIgnoreCase) ? PrintScreen
            : name.Length == 1 && char.IsAsciiLetterOrDigit(name[0]) ? char.ToUpperInvariant(name[0]) : 0u;
        return Allowed(modifiers, virtualKey) ? new(modifiers, virtualKey) : null;
    }

    /// <summary>
    /// The label shown for a stored key. A key that cannot be read is shown as it is, so a
    /// hand-edited settings file never stops the hub from opening.
    /// </summary>
    public static string Display(string? key) => Parse(key)?.Label ?? key ?? "";
}
