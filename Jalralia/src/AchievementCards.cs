/*
 * Draws achievement cards off-screen and writes them as PNG files. Render builds a WPF element
 * tree for a 1080-pixel-wide card, square or 1920 tall. It lays the tree out by hand, since it
 * never joins a window, and draws it into a frozen bitmap. Save encodes that bitmap and replaces
 * the target file through a temporary file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Jalralia.Core;

namespace Jalralia;

public static class AchievementCards
{
    /// <summary>
    /// Parses a colour string such as "#1675F8" into a new brush on every call.
    /// </summary>
    private static SolidColorBrush Brush(string colour) => new((Color)ColorConverter.ConvertFromString(colour));
    public static BitmapSource Render(Achievement award, string message, string? approvedName, bool portrait)
    {
        // Portrait cards are 1080×1920 and square cards 1080×1080, in pixels as well, because
        // rendering uses 96 DPI.
        var width = 1080; var height = portrait ? 1920 : 1080;
        var root = new Grid { Width = width, Height = height, ClipToBounds = true };
        // The background gradient runs from dark navy to a lighter blue, at a 35-degree angle.
        root.Background = new LinearGradientBrush(Color.FromRgb(11, 22, 52), Color.FromRgb(19, 47, 93), 35);
        // Negative margins push the circles partly off the card; ClipToBounds on the root trims
        // the overhang.
        root.Children.Add(new Ellipse { Width = 900, Height = 900, Fill = Brush("#143C75"), Opacity = 0.4, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new(0, -340, -320, 0) });
        root.Children.Add(new Ellipse { Width = 500, Height = 500, Stroke = Brush("#1675F8"), StrokeThickness = 3, Opacity = 0.4, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new(-250, 0, 0, -200) });

        // Portrait cards get more top and bottom padding, so the taller canvas does not crowd the
        // header and footer.
        var layout = new Grid { Margin = new(88, portrait ? 120 : 65, 88, portrait ? 110 : 55) };
        // The rows are auto-sized header, star-sized middle and auto-sized footer. The middle
        // content is centred vertically in whatever height is left.
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(layout);
        var brandPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        brandPanel.Children.Add(Brand.Icon(Brush("#64DFFF"), 64));
        brandPanel.Children.Add(new TextBlock { Text = "Jalralia", FontFamily = new("Segoe UI"), FontWeight = System.Windows.FontWeights.Bold, FontSize = 43, Foreground = System.Windows.Media.Brushes.White, Margin = new(14, 4, 0, 0) });
        layout.Children.Add(brandPanel);
        var content = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Grid.SetRow(content, 1); layout.Children.Add(content);
        var badge = new Border { Background = Brush("#1675F8"), CornerRadius = new(25), Padding = new(22, 10, 22, 10), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new(0, 0, 0, 34) };
        badge.Child = Text("ACHIEVEMENT UNLOCKED", 21, Brushes.White, System.Windows.FontWeights.Bold);
        content.Children.Add(badge);
        content.Children.Add(Text(award.Name, portrait ? 84 : 70, Brushes.White, System.Windows.FontWeights.Bold));
        // The name line is added only for a non-blank name, and it is trimmed first.
        if (!String.IsNullOrWhiteSpace(approvedName))
        {
            var approved = Text(approvedName.Trim(), 36, Brush("#64DFFF"), System.Windows.FontWeights.SemiBold);
            approved.Margin = new(0, 20, 0, 0);
            content.Children.Add(approved);
        }
        var messageText = Text(message, portrait ? 41 : 35, Brush("#D8E6FC"), System.Windows.FontWeights.Normal);
        messageText.Margin = new(0, 30, 0, 0);
        content.Children.Add(messageText);
        var footer = new StackPanel();
        Grid.SetRow(footer, 2);
        footer.Children.Add(new Border { Height = 4, Width = 90, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Background = Brush("#64DFFF"), Margin = new(0, 0, 0, 25) });
        footer.Children.Add(Text("Capture. Explain. Share.", 32, Brushes.White, System.Windows.FontWeights.SemiBold));
        var subtitle = Text("A little clarity goes a long way.", 22, Brush("#A9C2E8"), System.Windows.FontWeights.Normal);
        subtitle.Margin = new(0, 9, 0, 0);
        footer.Children.Add(subtitle);
        layout.Children.Add(footer);
        // The tree is never shown in a window, so without explicit Measure and Arrange it would
        // have no size and render blank.
        root.Measure(new(width, height)); root.Arrange(new(0, 0, width, height)); root.UpdateLayout();
        // At 96 DPI, device-independent units map one-to-one onto bitmap pixels.
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        // Freezing makes the bitmap immutable, so it can be shared and used from other threads.
        target.Render(root); target.Freeze(); return target;
    }
    /// <summary>
    /// Text wraps within the layout width, so long names and messages flow onto further lines.
    /// </summary>
    private static TextBlock Text(string text, double size, Brush colour, System.Windows.FontWeight weight) => new()
    { Text = text, FontFamily = new("Segoe UI"), FontSize = size, FontWeight = weight, Foreground = colour, TextWrapping = TextWrapping.Wrap, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
    public static void Save(string path, BitmapSource image)
    {
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
        // The unique suffix keeps the temporary file beside the target without clashing with
        // another save.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // An existing file at path is overwritten only once the new PNG has been fully written. If
        // writing or moving fails, finally deletes the leftover temporary file. After a successful
        // move, no temporary file remains.
        try { using (var stream = File.Create(temp)) encoder.Save(stream); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
