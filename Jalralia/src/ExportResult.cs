/*
 * Opens the folder that holds an exported file through the shell, and shows a small modal dialog
 * with the saved path and buttons to open the folder, copy the path or close.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Jalralia;

public static class ExportResult
{
    public static void OpenFolder(string path)
    {
        // Accepts either a folder or a file path; for a file it uses the parent folder, and a path
        // with no parent ends up as an empty string that fails the next check.
        string folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? "";
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("The folder is no longer available.");
        // UseShellExecute hands the folder to the shell, which opens it in the default file
        // browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
    }

    public static void Show(Window owner, string path)
    {
        var window = new Window
        {
            Owner = owner, Title = "Image saved", Width = 560, Height = 250,
            MinWidth = 380, MinHeight = 230, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        Ui.Theme(window);
        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(Ui.Label("Saved image", 20));
        stack.Children.Add(new TextBox { Text = path, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5), Padding = new Thickness(8) });
        var actions = new WrapPanel();
        actions.Children.Add(Ui.Button("Open folder", () => OpenFolder(path)));
        // SetText replaces whatever the clipboard held, including an image.
        actions.Children.Add(Ui.Button("Copy file path", () => Clipboard.SetText(path), "Replaces the image clipboard only when clicked"));
        actions.Children.Add(Ui.Button("Done", window.Close));
        stack.Children.Add(actions);
        window.Content = stack;
        window.ShowDialog();
    }
}
