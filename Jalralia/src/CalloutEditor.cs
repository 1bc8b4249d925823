using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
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
    /// Callout text must stay readable on the fill as it shows (the fill at its opacity over
    /// white): text below the WCAG contrast of 4.5 is switched to black or white, whichever
    /// contrasts more. Text saved as RTF is drawn in the colours that RTF holds, so each run whose
    /// colour is unreadable is recoloured and the RTF saved back, leaving the outline colour as it
    /// is. Plain callout text is drawn in the mark's colour, so that colour is switched instead.
    /// A mark with nothing to change is returned unchanged.
    /// </summary>
    public static Mark EnsureReadableText(Mark m)
    {
        Color fill = RichTextEditor.ReadColour(m.Fill, Colors.Transparent);
        var alpha = fill.A / 255d * Math.Clamp(m.FillOpacity, 0, 1);
        byte Over(byte channel) => (byte)Math.Round(channel * alpha + 255 * (1 - alpha));
        var shown = $"#{Over(fill.R):X2}{Over(fill.G):X2}{Over(fill.B):X2}";
        Color Readable(Color text) => ThemeCatalog.Contrast($"#{text.R:X2}{text.G:X2}{text.B:X2}", shown) >= 4.5 ? text
            : ThemeCatalog.Contrast("#000000", shown) >= ThemeCatalog.Contrast("#FFFFFF", shown) ? Colors.Black : Colors.White;
        if (string.IsNullOrEmpty(m.Rtf)) return Readable(m.Colour) == m.Colour ? m : m with { Colour = Readable(m.Colour) };
        FlowDocument document = RichTextEditor.ReadDocument(m, out _);
        bool changed = false;
        for (TextPointer? p = document.ContentStart; p != null; p = p.GetNextContextPosition(LogicalDirection.Forward))
            if (p.GetAdjacentElement(LogicalDirection.Forward) is Run run && run.Foreground is SolidColorBrush brush && Readable(brush.Color) is var readable && readable != brush.Color)
            { run.Foreground = new SolidColorBrush(readable); changed = true; }
        if (!changed) return m;
        using MemoryStream stream = new();
        new TextRange(document.ContentStart, document.ContentEnd).Save(stream, DataFormats.Rtf);
        // Latin-1 keeps each RTF byte as one char, as the rich-text editor saves it.
        return m with { Rtf = Encoding.Latin1.GetString(stream.ToArray()) };
    }
}
