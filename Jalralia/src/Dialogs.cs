using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Jalralia;

/// <summary>The answer to the unsaved-changes prompt; closing the prompt means KeepEditing.</summary>
public enum UnsavedChoice { KeepEditing, Save, Project, History, Discard }

/// <summary>
/// Themed modal message boxes, built like Ui.Ask, so errors and confirmations match the rest of
/// the app instead of the system MessageBox.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// The owner may be null or a window that is still being built or already closing; such an
    /// owner has no handle and WPF refuses it as Owner, so the box is then centred on screen.
    /// </summary>
    public static void Error(Window? owner, string message)
    {
        var (w, actions) = Box(owner, "Jalralia", message);
        var ok = Ui.Button("OK", w.Close); Ui.Primary(ok); ok.IsDefault = true; ok.IsCancel = true;
        actions.Children.Add(ok);
        w.ShowDialog();
    }

    /// <summary>True only when the confirm button is clicked; Cancel, Escape and closing give false.</summary>
    public static bool Confirm(Window owner, string title, string message, string confirmText)
    {
        var (w, actions) = Box(owner, title, message);
        var cancel = Ui.Button("Cancel", () => w.DialogResult = false); cancel.IsCancel = true;
        var confirm = Ui.Button(confirmText, () => w.DialogResult = true); Ui.Primary(confirm); confirm.IsDefault = true;
        actions.Children.Add(cancel); actions.Children.Add(confirm);
        return w.ShowDialog() == true;
    }

    /// <summary>
    /// The prompt for the tab on screen. Keep in history is offered only while capture history is
    /// on; Escape, Keep editing and closing the box all leave the document open.
    /// </summary>
    public static UnsavedChoice Unsaved(Window owner, bool historyEnabled)
    {
        var (w, actions) = Box(owner, "Unsaved changes", "This image has unsaved changes. What would you like to do?"
            + (historyEnabled ? "\n\nDiscard also removes the capture from history." : ""));
        w.Width = 620;
        var choice = UnsavedChoice.KeepEditing;
        void add(string text, UnsavedChoice value, bool primary = false)
        {
            var b = Ui.Button(text, () => { choice = value; w.DialogResult = true; });
            if (primary) { Ui.Primary(b); b.IsDefault = true; }
            if (value == UnsavedChoice.KeepEditing) b.IsCancel = true;
            actions.Children.Add(b);
        }
        add("Save image…", UnsavedChoice.Save, true);
        add("Save project…", UnsavedChoice.Project);
        if (historyEnabled) add("Keep in history", UnsavedChoice.History);
        add("Discard", UnsavedChoice.Discard);
        add("Keep editing", UnsavedChoice.KeepEditing);
        w.ShowDialog();
        return choice;
    }

    /// <summary>
    /// The shared frame: the message over a right-aligned row that the caller fills with buttons.
    /// The height follows the message, which scrolls when it is very long.
    /// </summary>
    static (Window Window, WrapPanel Actions) Box(Window? owner, string title, string message)
    {
        bool owned = owner is not null && new WindowInteropHelper(owner).Handle != IntPtr.Zero;
        var w = new Window
        {
            Owner = owned ? owner : null, Title = title, Width = 460, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = !owned,
            WindowStartupLocation = owned ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
        };
        Ui.Theme(w);
        var p = new StackPanel { Margin = new(20) };
        p.Children.Add(new ScrollViewer { Content = Ui.Label(message, 15), MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) };
        p.Children.Add(actions);
        w.Content = p;
        return (w, actions);
    }
}
