using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Jalralia;

/// <summary>
/// Draws a callout as a speech bubble: a rounded box joined to a tail whose tip is (X2, Y2), with
/// the mark's text laid out inside the box.
/// </summary>
public static class CalloutRenderer
{
    /// <summary>
    /// The text is drawn by the rich-text renderer from a copy of the mark without fill or border,
    /// since the bubble supplies both. The copy is kept per mark instance so the rich-text
    /// renderer's own per-instance cache is reused on every redraw.
    /// </summary>
    static readonly ConditionalWeakTable<Mark, Mark> texts = new();

    public static void Draw(DrawingContext dc, Mark m)
    {
        // A fill that does not parse draws no fill, as in the other shapes.
        var fill = new SolidColorBrush(RichTextEditor.ReadColour(m.Fill, Colors.Transparent));
        fill.Opacity = Math.Clamp(m.FillOpacity, 0, 1);
        var pen = new Pen(new SolidColorBrush(m.Colour), Math.Clamp(m.Width, .5, 100)) { LineJoin = PenLineJoin.Round };
        dc.DrawGeometry(fill, pen, Geometry(m));
        // An empty callout, such as one being dragged out or a style preview, has no text to lay
        // out.
        if (m.Text.Length > 0 || m.Rtf.Length > 0)
            RichTextEditor.Draw(dc, texts.GetValue(m, x => x with { Fill = "#00000000", TextBorder = false }));
    }

    /// <summary>
    /// The closed bubble outline, box and tail together, used both to draw and to hit-test. A tip
    /// inside the box leaves the plain box.
    /// </summary>
    public static Geometry Geometry(Mark m)
    {
        var box = m.Bounds;
        // A radius of zero or less is drawn as 10, as the panel shows it, and no radius exceeds
        // half the shorter side.
        var radius = Math.Min(m.Radius <= 0 ? 10 : m.Radius, Math.Min(box.Width, box.Height) / 2);
        var body = new RectangleGeometry(box, radius, radius);
        var tip = new Point(m.X2, m.Y2);
        // The tail leaves the side that faces the tip, at the point of that side nearest the tip
        // but clear of the rounded corners. Its base sits 1 px inside the box so the union joins
        // without a seam.
        var half = Math.Clamp(Math.Min(box.Width, box.Height) * .25, 6, 30) / 2;
        var centre = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        static double Along(double value, double low, double high, double middle) => low <= high ? Math.Clamp(value, low, high) : middle;
        Point a, b;
        if (Math.Abs(tip.X - centre.X) / box.Width > Math.Abs(tip.Y - centre.Y) / box.Height)
        {
            var x = tip.X > centre.X ? box.Right - 1 : box.Left + 1;
            var y = Along(tip.Y, box.Top + radius + half, box.Bottom - radius - half, centre.Y);
            (a, b) = (new Point(x, y - half), new Point(x, y + half));
        }
        else
        {
            var y = tip.Y > centre.Y ? box.Bottom - 1 : box.Top + 1;
            var x = Along(tip.X, box.Left + radius + half, box.Right - radius - half, centre.X);
            (a, b) = (new Point(x - half, y), new Point(x + half, y));
        }
        var tail = new StreamGeometry();
        using (var context = tail.Open())
        {
            context.BeginFigure(a, true, true);
            context.LineTo(tip, true, true);
            context.LineTo(b, true, true);
        }
        return System.Windows.Media.Geometry.Combine(body, tail, GeometryCombineMode.Union, null);
    }
}
