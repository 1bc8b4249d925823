using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Jalralia.Core;

namespace Jalralia;

/// <summary>
/// The Jalralia mark and the window, tray and preview icons in the chosen icon style. No logo
/// artwork ships with the project, so the mark is a plain placeholder: a rounded frame around a dot,
/// drawn in the given brush or in the style's colour from IconCalendar.
/// </summary>
public static class Brand
{
    /// <summary>
    /// "teal" until SetStyle is called, because windows can be themed before the hub has resolved
    /// the saved or seasonal style.
    /// </summary>
    public static string CurrentStyle { get; private set; } = "teal";

    /// <summary>
    /// An unknown id falls back to the first style, as IconCalendar.Get does, so CurrentStyle is
    /// always an id the hub's comparison with IconCalendar.Resolve can match.
    /// </summary>
    public static void SetStyle(string id) => CurrentStyle = IconCalendar.Get(id).Id;

    /// <summary>
    /// A new element on every call: an element can have only one parent, and the achievement card
    /// renders its copy off-screen. Shapes hold the brush itself, so a theme brush keeps following
    /// live theme changes.
    /// </summary>
    public static FrameworkElement Icon(Brush brush, double size)
    {
        var mark = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        mark.Children.Add(new Rectangle { Stroke = brush, StrokeThickness = size / 9, RadiusX = size / 4, RadiusY = size / 4 });
        mark.Children.Add(new Ellipse { Fill = brush, Width = size * .36, Height = size * .36 });
        return mark;
    }

    public static ImageSource WindowIcon() => Render(CurrentStyle, 32);

    /// <summary>
    /// The style picker's swatch for any style, leaving the current style alone. Drawn at twice the
    /// 36 px it is shown at, so it stays sharp on scaled displays.
    /// </summary>
    public static ImageSource Preview(string id) => Render(id, 72);

    /// <summary>
    /// A new icon on every call, because the hub disposes the one it replaces. The PNG is wrapped in
    /// a one-image .ico stream (Windows reads PNG icon images), so the Icon owns its handle and
    /// Dispose frees it.
    /// </summary>
    public static System.Drawing.Icon TrayIcon()
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(Render(CurrentStyle, 32)));
        using var png = new MemoryStream();
        encoder.Save(png);
        using var ico = new MemoryStream();
        using (var writer = new BinaryWriter(ico, System.Text.Encoding.UTF8, true))
        {
            // ICONDIR (reserved, type 1 = icon, one image), then its entry: 32 × 32, no palette,
            // one plane, 32 bits per pixel, the image's length and its offset after these 22 bytes.
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
            writer.Write((byte)32); writer.Write((byte)32); writer.Write((byte)0); writer.Write((byte)0);
            writer.Write((short)1); writer.Write((short)32); writer.Write((int)png.Length); writer.Write(22);
        }
        png.WriteTo(ico);
        ico.Position = 0;
        return new System.Drawing.Icon(ico);
    }

    static BitmapSource Render(string id, int pixels)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(IconCalendar.Get(id).Colour));
        brush.Freeze();
        var mark = Icon(brush, pixels);
        // The element is never shown, so layout is run by hand before it is drawn into the bitmap.
        mark.Measure(new Size(pixels, pixels));
        mark.Arrange(new Rect(0, 0, pixels, pixels));
        var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(mark);
        bitmap.Freeze();
        return bitmap;
    }
}
