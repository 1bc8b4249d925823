/*
 * Builds a window where the user writes a feedback title and description, attaches up to four
 * screenshots, and exports everything as a ZIP through FeedbackArchive.Save. Screenshots come from
 * image files, the clipboard, or an optional image the caller passes in. Add re-encodes each one
 * to PNG, enforces count and size limits, and stores the bytes next to the original bitmap.
 * Refresh then rebuilds the thumbnails and summary from the attachments list after every add or
 * remove. The diagnostic text is built once in the constructor and is exported only while its
 * checkbox is ticked.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows.Media.Imaging;

namespace Jalralia;

/// <summary>
/// Png holds the encoded bytes that go into the archive. Name is generated in Add, not taken from
/// the source file.
/// </summary>
public sealed record FeedbackAttachment(string Name, byte[] Png);
public sealed class FeedbackWindow : Window
{
  /// <summary>
  /// Each entry keeps the source bitmap alongside its PNG bytes, so previews show it without
  /// decoding the bytes again.
  /// </summary>
  private readonly List<(FeedbackAttachment Item, BitmapSource Preview)> attachments = [];
  private readonly WrapPanel thumbnails = new();
  private readonly TextBlock summary = Ui.Caption("No screenshots attached.");
  /// <summary>
  /// The window is shown non-modally and no reference is returned, so the caller continues while it
  /// stays open.
  /// </summary>
  public static void Show(Window owner, Store store, BitmapSource? screenshot = null) =>
    new FeedbackWindow(owner, store, screenshot).Show();
  private FeedbackWindow(Window owner, Store store, BitmapSource? screenshot)
  {
    Owner = owner; Title = "Jalralia feedback"; Width = 820; Height = 790; MinWidth = 620; MinHeight = 560;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    Ui.Theme(this);
    // Falls back to "Unknown" when the assembly has no informational version attribute.
    string version = typeof(FeedbackWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "Unknown";
    string diagnostic = $"Jalralia {version}\nWindows: {Environment.OSVersion}\nArchitecture: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}";
    var root = new DockPanel { Margin = new Thickness(22) };
    var heading = new StackPanel();
    DockPanel.SetDock(heading, Dock.Top);
    heading.Children.Add(Ui.Label("Help improve Jalralia", 25));
    heading.Children.Add(Ui.Caption("Explain what went wrong or what should change. Add only the screenshots you want included."));
    root.Children.Add(heading);
    var content = new StackPanel();
    var kind = new ComboBox { ItemsSource = new[] { "Bug report", "Improvement", "Other" }, SelectedIndex = 0, Margin = new Thickness(4) };
    content.Children.Add(Ui.Caption("Feedback type")); content.Children.Add(kind);
    var title = new TextBox { MaxLength = 120, Margin = new Thickness(4) };
    content.Children.Add(Ui.Caption("Title (up to 120 characters)")); content.Children.Add(title);
    var description = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150, MaxLength = 20_000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4) };
    content.Children.Add(Ui.Caption("What happened / what should change / steps to reproduce")); content.Children.Add(description);
    var buttons = new WrapPanel();
    buttons.Children.Add(Ui.Button("Add screenshots…", () =>
    {
      var dialog = new OpenFileDialog { Title = "Attach screenshots", Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp", Multiselect = true };
      // Files are added in order. If Load or Add throws, files already added stay attached and the
      // rest of the selection is skipped.
      if (dialog.ShowDialog(this) == true) foreach (string file in dialog.FileNames) Add(Images.Load(file));
    }));
    buttons.Children.Add(Ui.Button("Paste screenshot", () =>
    {
      if (Clipboard.ContainsImage()) Add(Clipboard.GetImage());
      else Ui.Error(new InvalidOperationException("Copy a screenshot to the clipboard first."));
    }));
    // Each click adds another copy of the same image under a new name, subject to the same limits.
    if (screenshot != null) buttons.Children.Add(Ui.Button("Attach current image", () => Add(screenshot)));
    content.Children.Add(buttons); content.Children.Add(summary); content.Children.Add(thumbnails);
    var include = new CheckBox { Content = "Include the diagnostic details shown below", IsChecked = true, Foreground = Ui.Ink, Margin = new Thickness(5, 12, 5, 5) };
    content.Children.Add(include);
    content.Children.Add(new TextBox { Text = diagnostic, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 75, Margin = new Thickness(4) });
    content.Children.Add(Ui.Caption("Preview the attached images before exporting. This creates a ZIP report for you to send back; it does not upload or send anything automatically."));
    var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
    DockPanel.SetDock(actions, Dock.Bottom);
    actions.Children.Add(Ui.Button("Close", Close));
    actions.Children.Add(Ui.Button("Export feedback report…", () =>
    {
      var dialog = new SaveFileDialog { Title = "Export feedback report", Filter = "Feedback ZIP|*.zip", FileName = $"Jalralia-feedback-{DateTime.Now:yyyyMMdd-HHmmss}.zip", InitialDirectory = store.Settings.SaveFolder };
      // Whitespace-only text counts as empty. This check runs before the dialog opens, so no path
      // is asked for until both fields are filled.
      if (string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(description.Text)) { Ui.Error(new InvalidOperationException("Add a title and explanation first.")); return; }
      if (dialog.ShowDialog(this) != true) return;
      // Text is trimmed. Kind falls back to "Other" when nothing is selected. An unticked checkbox
      // passes an empty diagnostic string.
      FeedbackArchive.Save(dialog.FileName, kind.SelectedItem?.ToString() ?? "Other", title.Text.Trim(), description.Text.Trim(), attachments.Select(a => a.Item).ToArray(), include.IsChecked == true ? diagnostic : "", version);
      Dialogs.Confirm(this, "Feedback report saved", "Your ZIP contains the explanation and selected screenshots. Send it to the person coordinating the test.", "Done");
    }, "Save the explanation and selected screenshots as a ZIP"));
    root.Children.Add(actions);
    // Added last so this scroll area takes the space left between the docked heading and the
    // docked actions.
    root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    Content = root;
  }
  private void Add(BitmapSource source)
  {
    // The count is checked before encoding, so a fifth image is rejected without being encoded.
    if (attachments.Count >= 4) throw new InvalidOperationException("Attach at most four screenshots.");
    Images.Check(source.PixelWidth, source.PixelHeight);
    var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(source));
    using var stream = new MemoryStream(); encoder.Save(stream); byte[] png = stream.ToArray();
    // The limits are 8 MiB per PNG and 24 MiB in total, summed as long. For example, three 7 MiB
    // images plus a 4 MiB one would reach 25 MiB, so the fourth is rejected.
    if (png.Length > 8_388_608 || attachments.Sum(a => (long)a.Item.Png.Length) + png.Length > 25_165_824) throw new InvalidOperationException("Keep each screenshot below 8MB and the total below 24MB.");
    // The name uses the first eight hex digits of a new GUID, giving a name like
    // Screenshot-xxxxxxxx.png.
    attachments.Add((new FeedbackAttachment("Screenshot-" + Guid.NewGuid().ToString("N")[..8] + ".png", png), source)); Refresh();
  }
  private void Refresh()
  {
    thumbnails.Children.Clear();
    // Every box is rebuilt from scratch. Each Remove handler captures its own entry.
    foreach (var item in attachments.ToArray()) {
      var box = new StackPanel { Margin = new Thickness(5), Width = 160 };
      var preview = Ui.Button("Preview screenshot", () =>
      {
        var viewer = new Window { Owner = this, Title = "Screenshot preview", Width = 850, Height = 650, Content = new System.Windows.Controls.Image { Source = item.Preview, Stretch = Stretch.Uniform, Margin = new Thickness(12) } };
        Ui.Theme(viewer); viewer.Show();
      });
      preview.Content = new System.Windows.Controls.Image { Source = item.Preview, Width = 140, Height = 90, Stretch = Stretch.Uniform };
      box.Children.Add(preview);
      // Tuple equality compares the record by name and byte-array reference, so only the clicked
      // entry matches, even for repeated images.
      box.Children.Add(Ui.Button("Remove", () => { attachments.Remove(item); Refresh(); }));
      thumbnails.Children.Add(box);
    }
    // Sizes are shown in MiB to one decimal. For example, 1,572,864 bytes displays as 1.5MB /
    // 24MB.
    summary.Text = $"{attachments.Count} of 4 screenshots · {attachments.Sum(a => (long)a.Item.Png.Length) / 1024.0 / 1024.0:0.0}MB / 24MB";
  }
}
