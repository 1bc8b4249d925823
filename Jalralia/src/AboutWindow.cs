/*
 * Builds a non-modal About window in code, showing the assembly's version, build notes and buttons
 * for help, diagnostics and folders. The constructor lays out every control up front. The
 * diagnostic text is captured once, at construction, and the Copy button puts that same string on
 * the clipboard. Escape and the Close button both close the window.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jalralia;

public sealed class AboutWindow : Window
{
    /// <summary>
    /// The constructor is private, so this static method is the only way to open the window. It
    /// calls the instance Show, so it returns at once without waiting for the window to close.
    /// </summary>
    public static void Show(Window? owner, Store store) { new AboutWindow(owner, store).Show(); }
    private AboutWindow(Window? owner, Store store)
    {
        Owner = owner; Title = "About Jalralia"; Width = 570; Height = 610; MinWidth = 480; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Ui.Theme(this);
        // Falls back to "Unknown" when the assembly carries no informational version attribute.
        var version = typeof(AboutWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "Unknown";
        // The OS, architecture and display count are read here, not when the user copies. A
        // display connected after the window opens is not counted.
        var diagnostics = $"Jalralia {version}\nBuild: portable Windows test build\nOS: {Environment.OSVersion}\nArchitecture: {RuntimeInformation.ProcessArchitecture}\nConnected displays: {System.Windows.Forms.Screen.AllScreens.Length}\nStartup log: Data\\startup.log\nNative Windows acceptance testing: in progress";
        var root = new DockPanel { Margin = new(25) };
        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // Docking the actions at the bottom before the scroll viewer is added lets the scroll
        // viewer, as the DockPanel's last child, fill the remaining space.
        DockPanel.SetDock(actions, Dock.Bottom);
        actions.Children.Add(Ui.Button("Help", () => HelpWindow.Show(this, "Overview"), null));
        actions.Children.Add(Ui.Button("Close", Close, null));
        root.Children.Add(actions);
        var content = new StackPanel();
        var brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 3, 0, 16) };
        brand.Children.Add(Brand.Icon(Ui.AccentBrush, 48));
        var brandText = new StackPanel { Margin = new(13, 0, 0, 0) };
        brandText.Children.Add(Ui.Label("Jalralia", 25)); brandText.Children.Add(Ui.Caption("Capture. Explain. Share."));
        brand.Children.Add(brandText);
        content.Children.Add(brand);
        content.Children.Add(Ui.Label("Version " + version, 18));
        content.Children.Add(Ui.Caption("Portable Windows app · x64 · Preview for testing"));
        content.Children.Add(Ui.Card(Ui.Label("A local screenshot editor for clear annotations, visual instructions and quick image handoff. This is a test build; Windows interaction and rendering are still being refined.", 14)));
        content.Children.Add(Ui.Caption("Publisher signing: unsigned test build. Commercial licensing is not enabled in this version."));
        var diagnosticActions = new WrapPanel();
        diagnosticActions.Children.Add(Ui.Button("Copy diagnostic info", () => System.Windows.Clipboard.SetText(diagnostics), null));
        // UseShellExecute is set so the shell opens the folder path in its default handler; a
        // directory cannot be started as a program.
        diagnosticActions.Children.Add(Ui.Button("Open Data folder", () => Process.Start(new ProcessStartInfo(store.DataPath) { UseShellExecute = true }), null));
        content.Children.Add(diagnosticActions);
        content.Children.Add(Ui.Caption("Startup diagnostics: Data\\startup.log\nFor capture issues, include the screenshot size, display scaling and steps to reproduce."));
        content.Children.Add(Ui.Button("Open tester downloads", () => Process.Start(new ProcessStartInfo("https://tester-downloads.example") { UseShellExecute = true }), null));
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // PreviewKeyDown tunnels down from the window, so Escape closes it even while a button has
        // focus. Marking the key handled stops it reaching that control.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
    }
}
