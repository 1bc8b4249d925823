/*
 * Works out which decoration each end of a line or arrow mark carries, then draws the shaft and
 * both end shapes and hit-tests those shapes. ArrowCapGeometry supplies both the shortened shaft
 * and each head's outline. Draw and Hit build identical geometry from it, so the clickable area
 * matches what is painted.
 */
using System.Windows;
using System.Windows.Media;
using Jalralia.Core;

namespace Jalralia;

// Resolves the per-end decoration, with the legacy single-head arrow as the default.
public static class ArrowDecorations
{
    public static string Start(Mark m) => m.StartDecoration ?? "None";
    public static string End(Mark m) => m.EndDecoration ?? (m.Tool == "Arrow" ? "Arrow" : "None");

    // Pulls the shaft back from decorated ends; those ends get flat caps so
    // nothing of the shaft paints over a head.
    public static void DrawShaft(DrawingContext dc, Mark m, Pen pen)
    {
        var start = Start(m);
        var end = End(m);
        var (p1, p2, visible) = ArrowCapGeometry.Shaft(
            m.X, m.Y, m.X2, m.Y2, start, end, m.DecorationSize, pen.Thickness);
        if (!visible) return;
        // Caps are changed on a clone because the caller's pen, with its round caps, is passed on
        // to Draw for open heads.
        var shaft = pen.Clone();
        shaft.StartLineCap = start == "None" ? PenLineCap.Round : PenLineCap.Flat;
        shaft.EndLineCap = end == "None" ? PenLineCap.Round : PenLineCap.Flat;
        dc.DrawLine(shaft, new Point(p1.X, p1.Y), new Point(p2.X, p2.Y));
    }

    public static void Draw(DrawingContext dc, Mark m, Brush brush, Pen pen)
    {
        // `fromX/fromY` is the point on the shaft the decoration leans towards.
        void DrawOne(string style, double x, double y, double fromX, double fromY)
        {
            var poly = ArrowCapGeometry.Build(style, x, y, fromX, fromY, m.DecorationSize);
            if (poly.Length == 0) return;
            // Open arrows and bars are outlined with the pen as open figures. Every other style is
            // closed and filled, with no outline.
            var fillHead = style is not ("Open arrow" or "Bar");
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(poly[0].X, poly[0].Y), fillHead, fillHead);
                ctx.PolyLineTo(poly.Skip(1).Select(p => new Point(p.X, p.Y)).ToArray(), true, false);
            }
            dc.DrawGeometry(fillHead ? brush : null, fillHead ? null : pen, g);
        }
        // Each end is built toward the opposite endpoint, so its head lines up with the shaft.
        DrawOne(Start(m), m.X, m.Y, m.X2, m.Y2);
        DrawOne(End(m), m.X2, m.Y2, m.X, m.Y);
    }

    public static bool Hit(Mark m, Point p, double tolerance)
    {
        foreach (var (style, x, y, fx, fy) in new[] { (Start(m), m.X, m.Y, m.X2, m.Y2), (End(m), m.X2, m.Y2, m.X, m.Y) })
        {
            var poly = ArrowCapGeometry.Build(style, x, y, fx, fy, m.DecorationSize);
            if (poly.Length == 0) continue;
            var g = new StreamGeometry();
            var fillHead = style is not ("Open arrow" or "Bar");
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(poly[0].X, poly[0].Y), fillHead, fillHead);
                ctx.PolyLineTo(poly.Skip(1).Select(a => new Point(a.X, a.Y)).ToArray(), true, false);
            }
            // A point hits a filled head anywhere inside it. Any head also counts as hit when the
            // point lies within a stroke twice the tolerance wide, which means within the
            // tolerance of the outline.
            if ((fillHead && g.FillContains(p)) || g.StrokeContains(new Pen(Brushes.Black, tolerance * 2), p)) return true;
        }
        return false;
    }
}
