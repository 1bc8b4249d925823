/*
 * Shows a live preview of a rendered achievement card and lets the user save, copy or reveal it.
 * The preview changes with the format, the optional preferred name and the chosen message. The
 * fields image, savedPath, portrait and index are shared state. Change re-renders from them and
 * clears savedPath, so every action works on the card currently shown. Change runs once at the end
 * of the constructor, before any button can read image.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jalralia.Core;

namespace Jalralia;
public sealed class AchievementCardWindow : Window
{
    private readonly System.Windows.Controls.Image preview = new() { Stretch = Stretch.Uniform };
    private readonly Store store;
    private readonly Achievement award;
    private readonly System.Windows.Controls.ComboBox format;
    private readonly System.Windows.Controls.CheckBox name;
    private readonly TextBlock status;
    /// <summary>
    /// Assigned by Change at the end of the constructor, before any handler can read it.
    /// </summary>
    private BitmapSource image = null!;
    private string? savedPath;
    private bool portrait;
    private int index;
    public AchievementCardWindow(Store store, Achievement award)
    {
        this.store = store; this.award = award;
        Title = "Jalralia · Share achievement"; Width = 820;
        // Keeps the window 35 units shorter than the screen's work area on small displays, capped
        // at 900.
        Height = Math.Min(900, SystemParameters.WorkArea.Height - 35);
        MinWidth = 650; MinHeight = 500; WindowStartupLocation = WindowStartupLocation.CenterOwner; Ui.Theme(this);
        // Starts on a random message. Change indexes award.Messages, so it needs at least one
        // entry.
        portrait = false; index = Random.Shared.Next(award.Messages.Length);
        var root = new DockPanel { Margin = new(20) };
        var controls = new StackPanel { };
        DockPanel.SetDock(controls, Dock.Top);
        controls.Children.Add(Ui.Label("Make your milestone shareable", 24)); controls.Children.Add(Ui.Caption("Preview exactly what you will save or copy. No screenshots, URLs or diagnostic details are included."));
        var options = new WrapPanel { Margin = new(0, 10, 0, 10) };
        format = new()
        {
            ItemsSource = new[] { "Square · 1080×1080", "Story · 1080×1920" },
            SelectedIndex = 0,
            Margin = new(5),
            Padding = new(7),
        };
        options.Children.Add(format);
        // Disabled when no preferred name is set. Change passes the name to the renderer only
        // while this box is checked.
        name = new() { Content = "Include my preferred name", IsChecked = false, IsEnabled = !String.IsNullOrWhiteSpace(store.Settings.PreferredName), Foreground = Ui.Ink, Margin = new(12), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        options.Children.Add(name); controls.Children.Add(options);
        root.Children.Add(controls);
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        status = Ui.Caption("Save or copy, then share through Facebook, Instagram or another app you already use.");
        status.TextWrapping = TextWrapping.Wrap;
        // The index wraps around. With three messages, index 2 advances to 0. The Copy button
        // copies whatever image the last Change produced.
        actions.Children.Add(Ui.Button("Another punchline", () => { index = (index + 1) % award.Messages.Length; Change(); }, null)); actions.Children.Add(Ui.Button("Save as image", () => Save(), null)); actions.Children.Add(Ui.Button("Copy to clipboard", () => { Images.Copy(image, null); status.Text = "Card copied. Paste it into your chosen app."; }, null));
        // savedPath is null after any change, so this first asks to save the current card. If that
        // dialog is cancelled, nothing opens. The /select switch opens Explorer with the file
        // highlighted.
        actions.Children.Add(Ui.Button("Open saved card folder", () => { var p = savedPath ?? Save(); if (p != null) Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + p + "\"") { UseShellExecute = true }); }, null));
        footer.Children.Add(actions);
        footer.Children.Add(status);
        root.Children.Add(footer);
        // Added last, so this border fills the space between the top controls and the footer.
        root.Children.Add(new Border { Background = Ui.CanvasBrush, Margin = new(6, 0, 6, 10), Child = preview });
        Content = root;
        // Item 1 in the list is the 1080×1920 story format.
        format.SelectionChanged += (_, _) => { portrait = format.SelectedIndex == 1; Change(); };
        // Both events re-render, because the name is added or removed depending on the new check
        // state.
        name.Checked += (_, _) => Change(); name.Unchecked += (_, _) => Change();
        Change();
    }
    /// <summary>
    /// Clearing savedPath here means an earlier save no longer counts once the card has changed.
    /// </summary>
    private void Change() { image = AchievementCards.Render(award, award.Messages[index], name.IsChecked == true ? store.Settings.PreferredName : null, portrait); preview.Source = image; savedPath = null; status.Text = "Preview only · nothing has been shared."; }
    private string? Save()
    {
        // For an award with Id "x" in story format, the suggested name is "Jalralia-x-story.png".
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Save achievement card", Filter = "PNG image|*.png", FileName = "Jalralia-" + award.Id + (portrait ? "-story" : "-square") + ".png", AddExtension = true };
        // A cancelled dialog returns null and leaves savedPath and the status text unchanged.
        if (dialog.ShowDialog(this) != true) return null;
        AchievementCards.Save(dialog.FileName, image); savedPath = dialog.FileName; status.Text = "Saved " + Path.GetFileName(savedPath) + " · ready to attach in your chosen app.";
        return savedPath;
    }
}
