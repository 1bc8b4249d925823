/*
 * Computes outline points for line-end decorations and the trimmed shaft between them. Shaft
 * validates both caps through Build, then pulls each shaft end back for arrowhead caps. Build
 * places each cap's points relative to its endpoint, turned to face away from the other end.
 */
using System;

namespace Jalralia.Core;
public readonly record struct CapPoint(double X, double Y);

public static class ArrowCapGeometry
{
    public static readonly string[] Styles =
    [
        "None", "Arrow", "Open arrow", "Circle", "Diamond", "Square", "Bar"
    ];

    public static (CapPoint Start, CapPoint End, bool Contiguous) Shaft(
        double x, double y, double x2, double y2, string? start, string? end,
        double size, double width)
    {
        // The point arrays are discarded; these calls only validate style, coordinates and size,
        // and throw on bad input.
        Build(start, x, y, x2, y2, size); Build(end, x2, y2, x, y, size);
        if (!double.IsFinite(width) || width <= 0) throw new ArgumentException("Invalid stroke width.");
        double a = x2 - x, b = y2 - y, length = Math.Sqrt(a * a + b * b);
        if (length < 0.000001) return (new(x, y), new(x2, y2), false);
        // Only the two arrow styles trim the shaft, each by the smaller of size and width. For
        // example, a length-10 line along x with size 4, width 2 and arrows at both ends gives
        // (2,0) to (8,0) with Contiguous true.
        double fromCap = start is "Arrow" or "Open arrow" ? Math.Min(size, width) : 0;
        double toCap = end is "Arrow" or "Open arrow" ? Math.Min(size, width) : 0;
        return (new(x + a * fromCap / length, y + b * fromCap / length),
            new(x2 - a * toCap / length, y2 - b * toCap / length),
            fromCap + toCap < length);
    }

    public static CapPoint[] Build(string? style, double x, double y,
        double fromX, double fromY, double size)
    {
        if (Array.IndexOf(Styles, style) < 0 || !double.IsFinite(x) || !double.IsFinite(y) ||
            !double.IsFinite(fromX) || !double.IsFinite(fromY) ||
            !double.IsFinite(size) || size < 1 || size > 100)
            throw new ArgumentException("Invalid line decoration.");
        var dx = x - fromX; var dy = y - fromY;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (!double.IsFinite(length)) throw new ArgumentException("Line coordinates are too large.");
        // A zero-length line has no direction, so no cap is drawn.
        if (style == "None" || length < 0.000001) return [];
        dx /= length; dy /= length;
        double half = size / 2;
        // The parameter a runs along the line direction, positive past the endpoint; c runs
        // perpendicular to it.
        CapPoint P(double a, double c) => new(x + dx * a - dy * c, y + dy * a + dx * c);
        CapPoint[] Circle()
        {
            // The circle is approximated by 32 points of radius half, centred on the endpoint.
            var n = new CapPoint[32];
            for (int i = 0; i < n.Length; i++)
            {
                double t = i * Math.PI * 2 / n.Length;
                n[i] = P(Math.Cos(t) * half, Math.Sin(t) * half);
            }
            return n;
        }
        return style switch
        {
            "Arrow" => [P(0, 0), P(-size, half), P(-size, -half)],
            "Open arrow" => [P(-size, half), P(0, 0), P(-size, -half)],
            "Bar" => [P(0, -half), P(0, half)],
            "Diamond" => [P(half, 0), P(0, half), P(-half, 0), P(0, -half)],
            "Square" => [P(half, half), P(-half, half), P(-half, -half), P(half, -half)],
            "Circle" => Circle(),
            _ => []
        };
    }
}
