/*
 * Tests turning one key press into a capture shortcut, normalising labels for display, and
 * registering a list of shortcut slots through injected unregister and register callbacks that
 * report which slots failed.
 */
using Jalralia.Core;

namespace Jalralia.Core.Tests;

public class CaptureShortcutTests
{
    [Fact]
    public void RecordedShortcutShowsUnchangedAndRegistersWithLegacyDefaults()
    {
        var recorder = new CaptureShortcutRecorder();
        // Modifiers 2|4 come out as Ctrl+Shift, as the expected label shows, and the last argument
        // marks a key-down press.
        Assert.True(recorder.Record('A', 2 | 4, true));
        var label = recorder.Candidate!.Label;
        Assert.Equal("Ctrl+Shift+A", label);
        Assert.Equal(label, CaptureShortcut.Display(label));

        var calls = new List<string>();
        var failed = CaptureShortcutRegistration.Apply([label, "2", "3"],
            i => { calls.Add($"u{100 + i}"); return true; },
            (i, m, k) => { calls.Add($"r{100 + i}:{m}:{k:X}"); return true; });

        Assert.Empty(failed);
        // Every slot is unregistered before any is registered, and the bare legacy labels "2" and
        // "3" register with modifiers 6, the same Ctrl+Shift as the recorded label, and key codes
        // 0x32 and 0x33.
        Assert.Equal(["u100", "u101", "u102", "r100:6:41", "r101:6:32", "r102:6:33"], calls);
    }

    [Theory]
    [InlineData(0x2C, 0u, true, "Print Screen")]
    [InlineData(0x2C, 1u, false, "Alt+Print Screen")]
    [InlineData('7', 3u, true, "Ctrl+Alt+7")]
    public void AcceptsPrintScreenAloneOrOnKeyUpAndModifiedKeys(uint key, uint modifiers, bool isDown, string label)
    {
        var recorder = new CaptureShortcutRecorder();
        Assert.True(recorder.Record(key, modifiers, isDown));
        Assert.Equal(label, recorder.Candidate!.Label);
        Assert.Equal(new CaptureShortcut(modifiers, key), CaptureShortcut.Parse(label));
    }

    [Theory]
    [InlineData('A', 0u, true)]   // a letter needs a modifier
    [InlineData('A', 2u, false)]  // only Print Screen counts on key-up
    [InlineData('A', 8u | 2u, true)] // the Windows key is refused
    [InlineData(0x70, 2u, true)]  // F1 is not a supported key
    public void RefusesUnsupportedPresses(uint key, uint modifiers, bool isDown)
    {
        var recorder = new CaptureShortcutRecorder();
        Assert.False(recorder.Record(key, modifiers, isDown));
        Assert.Null(recorder.Candidate);
    }

    /// <summary>
    /// Display passes Win+A and a lone Q through unchanged even though the recorder refuses both,
    /// and turns null into an empty string.
    /// </summary>
    [Theory]
    [InlineData("ctrl + shift + x", "Ctrl+Shift+X")]
    [InlineData("Win+A", "Win+A")]
    [InlineData("Q", "Q")]
    [InlineData(null, "")]
    public void DisplayNormalisesLabelsAndShowsUnreadableKeysAsTheyAre(string? key, string shown)
        => Assert.Equal(shown, CaptureShortcut.Display(key));

    [Fact]
    public void ReportsSlotsThatCannotBeParsedOrRegistered()
    {
        // Slot "1" succeeds, Ctrl+B parses but is refused because register fails for index 1, and
        // Nonsense cannot be parsed; failures come back as their labels.
        var failed = CaptureShortcutRegistration.Apply(["1", "Ctrl+B", "Nonsense"], _ => true, (i, _, _) => i != 1);
        Assert.Equal(["Ctrl+B", "Nonsense"], failed);
    }
}
