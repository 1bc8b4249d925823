using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Jalralia.Core;

namespace Jalralia;

/// <summary>
/// Loading, checking, copying and saving images. Every image the editor works on is Bgra32 at
/// 96 DPI, so one pixel is one device-independent unit and the pixel code can assume four bytes
/// per pixel.
/// </summary>
public static class Images
{
    /// <summary>
    /// Throws the same exception type the project and history readers expect, so an oversized
    /// image is refused the same way wherever it comes from.
    /// </summary>
    public static void Check(int width, int height)
    {
        if (!Jalralia.Core.Geometry.ValidImageSize(width, height))
            throw new InvalidDataException($"The image is {width} × {height} pixels; images may be at most 16000 pixels on a side and 40 million pixels in all.");
    }

    /// <summary>
    /// OnLoad decodes everything before returning, so the file is closed and can be moved or
    /// deleted while the image is open. Decoder format errors come out as IOException, which the
    /// callers catch beside InvalidOperationException and NotSupportedException.
    /// </summary>
    public static BitmapSource Load(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            Check(frame.PixelWidth, frame.PixelHeight);
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is FormatException or ExternalException)
        {
            throw new IOException("The image could not be read: " + Path.GetFileName(path), ex);
        }
    }

    /// <summary>
    /// Copies the pixels into a new frozen Bgra32 bitmap at 96 DPI, the form ProjectFiles.Load
    /// gives, whatever the source's format, DPI or thread.
    /// </summary>
    public static BitmapSource Normalise(BitmapSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Check(source.PixelWidth, source.PixelHeight);
        BitmapSource bgra = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int stride = source.PixelWidth * 4;
        byte[] pixels = new byte[stride * source.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);
        BitmapSource result = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// PNG data goes beside the bitmap because the plain clipboard bitmap loses transparency. Only a
    /// store brings the export labels; without one (the automatic copy after a capture and the
    /// achievement card) the image is copied as it is.
    /// </summary>
    public static void Copy(BitmapSource image, Store? store = null)
    {
        BitmapSource output = Compose(image, store?.Settings, false);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(output));
        MemoryStream png = new();
        encoder.Save(png);
        png.Position = 0;
        DataObject data = new();
        data.SetImage(output);
        data.SetData("PNG", png, false);
        // Copy=true renders the data now, so the clipboard keeps it after the app exits.
        Clipboard.SetDataObject(data, true);
    }

    /// <summary>
    /// The filter the user picks decides the format; the setting only preselects it. With a default
    /// extension set, the dialog changes the name's extension when the filter changes, so the two
    /// agree. Returns null when the dialog is cancelled.
    /// </summary>
    public static string? Save(Window owner, BitmapSource image, Store store)
    {
        Preferences settings = store.Settings;
        SaveFileDialog dialog = new()
        {
            Title = "Save image",
            Filter = "PNG image|*.png|JPEG image|*.jpg;*.jpeg",
            FilterIndex = settings.ExportFormat == "JPEG" ? 2 : 1,
            FileName = ExportFiles.FileName(settings.FilePrefix, DateTime.Now, settings.ExportFormat),
            InitialDirectory = store.ExportFolder,
            DefaultExt = settings.ExportFormat == "JPEG" ? ".jpg" : ".png",
            AddExtension = true
        };
        if (dialog.ShowDialog(owner) != true) return null;
        Write(dialog.FileName, image, dialog.FilterIndex == 2 ? "JPEG" : "PNG", settings);
        store.Remember(dialog.FileName);
        return dialog.FileName;
    }

    /// <summary>
    /// Saves into the export folder without asking. A name that is taken gets "-2", "-3"… so two
    /// captures in the same second never overwrite each other; a missing folder throws, and the
    /// callers then offer Save as.
    /// </summary>
    public static string SaveDirect(BitmapSource image, Store store)
    {
        Preferences settings = store.Settings;
        string folder = store.ExportFolder;
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("The output folder does not exist: " + folder);
        string name = ExportFiles.FileName(settings.FilePrefix, DateTime.Now, settings.ExportFormat);
        string path = Path.Combine(folder, name);
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "-" + n + Path.GetExtension(name));
        Write(path, image, settings.ExportFormat, settings);
        store.Remember(path);
        return path;
    }

    /// <summary>
    /// JPEG has no alpha, so transparency is flattened onto white rather than left to turn black.
    /// </summary>
    private static void Write(string path, BitmapSource image, string format, Preferences settings)
    {
        bool jpeg = format == "JPEG";
        BitmapSource output = Compose(image, settings, jpeg);
        BitmapEncoder encoder = jpeg
            ? new JpegBitmapEncoder { QualityLevel = Math.Clamp(settings.JpegQuality, 1, 100) }
            : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(jpeg ? new FormatConvertedBitmap(output, PixelFormats.Bgr24, null, 0) : output));
        ProjectFiles.AtomicFile(path, stream => encoder.Save(stream));
    }

    /// <summary>
    /// The export labels (date/time and the manual source URL) go in a strip below the image, so
    /// they never cover screenshot content. With no label and no need to flatten, the image is
    /// returned untouched.
    /// </summary>
    private static BitmapSource Compose(BitmapSource image, Preferences? settings, bool opaque)
    {
        List<string> labels = [];
        if (settings?.ExportTimestamp == true) labels.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(settings?.ExportSourceUrl)) labels.Add(settings.ExportSourceUrl.Trim());
        if (labels.Count == 0 && !opaque) return image;
        int width = image.PixelWidth, height = image.PixelHeight;
        // The text grows with the image so the label stays readable on large screenshots.
        double size = Math.Clamp(Math.Round(width / 64.0), 12, 32);
        int strip = labels.Count == 0 ? 0 : (int)Math.Ceiling(size * 2);
        Check(width, height + strip);
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            if (opaque) dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            dc.DrawImage(image, new Rect(0, 0, width, height));
            if (strip > 0)
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(243, 244, 246)), null, new Rect(0, height, width, strip));
                FormattedText text = new(string.Join("  ·  ", labels), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), size, new SolidColorBrush(Color.FromRgb(31, 41, 55)), 1.0)
                { MaxTextWidth = Math.Max(1, width - size), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
                dc.DrawText(text, new Point(size / 2, height + (strip - text.Height) / 2));
            }
        }
        RenderTargetBitmap target = new(width, height + strip, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
