using System.Windows;
using System.Windows.Media;
using Jalralia.Core;

namespace Jalralia;

/// <summary>
/// Edits a callout's text and keeps that text readable on the bubble's fill.
/// </summary>
public static class CalloutEditor
{
    /// <summary>
    /// The rich-text editor edits exactly a callout's text, box size, padding, fill and border, and
    /// returns the mark with only those changed, so the tail, radius and tool are kept. Null means
    /// the dialog was cancelled.
    /// </summary>
    public static Mark? Edit(Window owner, Mark callout) => RichTextEditor.Edit(owner, callout);

    /// <summary>
    /// Plain callout text is drawn in the mark's colour. When that colour falls below the WCAG
    /// contrast of 4.5 against the fill as it shows (the fill at its opacity over white), it is
    /// switched to black or white, whichever contrasts more; otherwise the mark is returned
    /// unchanged.
    /// </summary>
    public static Mark EnsureReadableText(Mark m)
    {
        Color fill;
        try { fill = (Color)ColorConverter.ConvertFromString(m.Fill); }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException) { fill = Colors.Transparent; }
        var alpha = fill.A / 255d * Math.Clamp(m.FillOpacity, 0, 1);
        byte Over(byte channel) => (byte)Math.Round(channel * alpha + 255 * (1 - alpha));
        var shown = $"#{Over(fill.R):X2}{Over(fill.G):X2}{Over(fill.B):X2}";
        if (ThemeCatalog.Contrast($"#{m.Colour.R:X2}{m.Colour.G:X2}{m.Colour.B:X2}", shown) >= 4.5) return m;
        return m with { Colour = ThemeCatalog.Contrast("#000000", shown) >= ThemeCatalog.Contrast("#FFFFFF", shown) ? Colors.Black : Colors.White };
    }
}
