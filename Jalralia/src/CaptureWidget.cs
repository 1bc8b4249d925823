using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Jalralia.Core;

namespace Jalralia;

/// <summary>
/// The small floating capture companion. Every button goes back to the hub, which owns capturing,
/// the editor and exports. It is not owned by the hub, so it stays on screen while the hub is
/// hidden, and it never writes WidgetVisible: the hub hides and reshows it around each capture.
/// </summary>
public sealed class CaptureWidget : Window
{
    private static readonly string[] Modes = ["area", "window", "full"], Names = ["Region", "Window", "Full screen"], Icons = ["region", "window", "screen"];
    private readonly HomeWindow home;
    private readonly Store store;

    public CaptureWidget(HomeWindow home, Store store)
    {
        this.home = home; this.store = store;
        Title = "Jalralia capture widget"; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight; ShowInTaskbar = false; Ui.Theme(this);
        BorderBrush = Ui.Line; BorderThickness = new Thickness(1);
        // There is no title bar, so pressing anywhere outside the buttons drags the widget. The
        // position is saved once the mouse is released, not on every move.
        MouseLeftButtonDown += (_, _) =>
        {
            DragMove();
            store.Settings.WidgetLeft = Left; store.Settings.WidgetTop = Top; store.Save();
        };
        RefreshControls();
    }

    /// <summary>
    /// Rebuilds the widget from the settings, so changes made in Preferences (collapsed, topmost,
    /// capture shortcuts) show at once.
    /// </summary>
    public void RefreshControls()
    {
        var p = store.Settings;
        Topmost = p.WidgetTopmost;
        Left = p.WidgetLeft; Top = p.WidgetTop;
        var keys = new[] { p.AreaKey, p.WindowKey, p.FullKey };
        var mode = Array.IndexOf(Modes, p.WidgetMode);
        string Tip(int i) => "Capture " + Names[i].ToLowerInvariant() + " — " + CaptureShortcut.Display(keys[i]);
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        // The logo is the drag handle; the buttons themselves handle their own presses.
        bar.Children.Add(new Border { Child = Brand.Icon(Ui.AccentBrush, 20), Padding = new Thickness(6), ToolTip = "Drag to move", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(Ui.Action(Icons[mode], "Capture", () => home.BeginCapture(Modes[mode]), true, Tip(mode)));
        if (p.WidgetCollapsed)
        {
            bar.Children.Add(IconButton("resize", "Expand widget", () => SetCollapsed(false)));
            Content = new Border { Child = bar, Padding = new Thickness(4) };
            return;
        }
        // The three mode buttons switch what the main button captures; the selected one is marked.
        for (var i = 0; i < Modes.Length; i++)
        {
            var choice = i;
            var button = IconButton(Icons[i], "Use " + Names[i].ToLowerInvariant() + " capture (" + CaptureShortcut.Display(keys[i]) + ")", () => { p.WidgetMode = Modes[choice]; store.Save(); RefreshControls(); });
            Ui.Selected(button, i == mode); bar.Children.Add(button);
        }
        bar.Children.Add(IconButton("resize", "Collapse widget", () => SetCollapsed(true)));
        var more = new UniformGrid { Columns = 3 };
        more.Children.Add(Ui.Button("Workspace", home.WidgetWorkspace, "Open the Jalralia workspace"));
        more.Children.Add(Ui.Button("Editor", home.WidgetEditor, "Show the editor, or open an image"));
        more.Children.Add(Ui.Button("Last export", home.WidgetLastExport, "Show the last saved capture"));
        more.Children.Add(Ui.Button("Settings", home.WidgetSettings, "Profile and preferences"));
        more.Children.Add(Ui.Button("Hide", home.WidgetHide, "Hide the widget. Shortcuts and the tray icon keep working."));
        more.Children.Add(Ui.Button("Exit", home.WidgetExit, "Exit Jalralia"));
        var body = new StackPanel();
        body.Children.Add(bar); body.Children.Add(more);
        Content = new Border { Child = body, Padding = new Thickness(4) };
    }

    private void SetCollapsed(bool collapsed) { store.Settings.WidgetCollapsed = collapsed; store.Save(); RefreshControls(); }

    private static Button IconButton(string icon, string text, Action action)
    {
        var button = Ui.Button(text, action); button.Content = Ui.Icon(icon); button.Padding = new Thickness(8); return button;
    }
}
