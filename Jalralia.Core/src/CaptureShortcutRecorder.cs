namespace Jalralia.Core;

/// <summary>
/// Turns the key presses of the "Edit shortcut" dialog into a capture shortcut. The dialog passes
/// RegisterHotKey modifier bits and Win32 virtual-key codes, so this class needs no UI.
/// </summary>
public sealed class CaptureShortcutRecorder
{
    /// <summary>The last accepted combination; it stays when a later press is refused.</summary>
    public CaptureShortcut? Candidate { get; private set; }

    /// <summary>
    /// Returns true and sets Candidate when the press is a supported combination. Key-up counts
    /// only for Print Screen, which Windows often reports only on release.
    /// </summary>
    public bool Record(uint virtualKey, uint modifiers, bool isDown)
    {
        if (!isDown && virtualKey != CaptureShortcut.PrintScreen) return false;
        if (!CaptureShortcut.Allowed(modifiers, virtualKey)) return false;
        Candidate = new(modifiers, virtualKey);
        return true;
    }
}
