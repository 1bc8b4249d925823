namespace Jalralia.Core;

/// <summary>
/// Registers the three capture shortcuts through delegates, so the hub supplies the user32 calls
/// and its hotkey ids while the rules stay testable.
/// </summary>
public static class CaptureShortcutRegistration
{
    /// <summary>
    /// Slot i of keys is area, window, full. Every slot is unregistered before any is registered,
    /// so two shortcuts can swap slots. Returns the labels of the slots whose key cannot be read or
    /// whose registration failed.
    /// </summary>
    public static IReadOnlyList<string> Apply(IReadOnlyList<string> keys, Func<int, bool> unregister, Func<int, uint, uint, bool> register)
    {
        for (var i = 0; i < keys.Count; i++) unregister(i);
        var failed = new List<string>();
        for (var i = 0; i < keys.Count; i++)
            if (CaptureShortcut.Parse(keys[i]) is not { } shortcut || !register(i, shortcut.Modifiers, shortcut.VirtualKey))
                failed.Add(CaptureShortcut.Display(keys[i]));
        return failed;
    }
}
