using System.Windows;
using System.Windows.Media;

namespace Jalralia;

/// <summary>A plain snapshot of one annotation — enough to draw it, resize it, edit it and selectively undo it.</summary>
public sealed record Mark(
    string Tool, double X, double Y, double X2, double Y2,
    Color Colour, double Width, string Text = "", double FontSize = 24)
{
    public string StartDecoration { get; init; }
    public string EndDecoration { get; init; }
    public double DecorationSize { get; init; } = 16;
    public bool ShadowEnabled { get; init; }
    public string ShadowColour { get; init; } = "#000000";
    public double ShadowOpacity { get; init; } = 0.4;
    public double ShadowX { get; init; } = 6;
    public double ShadowY { get; init; } = 6;
    public double ShadowSoftness { get; init; } = 12;
    public bool GlowEnabled { get; init; }
    public string GlowColour { get; init; } = "#00BFA8";
    public double GlowOpacity { get; init; } = 0.5;
    public double GlowWidth { get; init; } = 3;
    public double GlowSize { get; init; } = 6;
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>Groups marks that were created together so any one of
    /// them selects the whole group and they move/erase as a unit.</summary>
    public Guid? GroupId { get; init; }
    public double Radius { get; init; }
    public double Opacity { get; init; } = 1;
    /// <summary>
    /// Fully transparent by default, so a shape has no visible fill until a colour is chosen.
    /// </summary>
    public string Fill { get; init; } = "#00000000";
    public double FillOpacity { get; init; } = 0.2;
    public bool Dashed { get; init; }
    public string Shape { get; init; } = "Circle";
    public string LabelColour { get; init; } = "#FFFFFF";
    public double Size { get; init; } = 38;
    public string BlurStyle { get; init; } = "Soft";
    public int BlurStrength { get; init; } = 10;
    /// <summary>The rich text of a textbox/callout as RTF. Empty = plain text rendered with FontFamily and Colour.</summary>
    public string Rtf { get; init; } = "";
    public double TextPadding { get; init; } = 8;
    public bool TextBorder { get; init; }
    /// <summary>The font for a plain (non-RTF) textbox/callout.</summary>
    public string FontFamily { get; init; } = "Segoe UI";
    /// <summary>How wide a textbox's box is.</summary>
    public double BoxWidth { get; init; } = 300;
    /// <summary>How tall a textbox's box is.</summary>
    public double BoxHeight { get; init; } = 120;
    /// <summary>
    /// Only the Pen branch of Bounds reads Points. The other tools size themselves from X, Y, X2,
    /// Y2, Size or the box dimensions.
    /// </summary>
    public Point[] Points { get; init; } = Array.Empty<Point>();

    /// <summary>
    /// Text and Callout boxes are clamped to at least 20x20 so a zero or negative
    /// BoxWidth/BoxHeight still gives a selectable box. A Step is centred on X,Y: with Size 38 at
    /// (100,100) the box is (81,81,38,38).
    /// </summary>
    public Rect Bounds => Tool is "Text" or "Callout" ? new Rect(X, Y, Math.Max(20, BoxWidth), Math.Max(20, BoxHeight))
                        : Tool is "Step" ? new Rect(X - Size / 2, Y - Size / 2, Size, Size)
                        : Tool is "Pen" && Points.Length > 0 ? new Rect(new Point(Points.Min(v => v.X), Points.Min(v => v.Y)), new Point(Points.Max(v => v.X), Points.Max(v => v.Y)))
                        : new Rect(new Point(Math.Min(X, X2), Math.Min(Y, Y2)), new Point(Math.Max(X, X2), Math.Max(Y, Y2)));

    /// <summary>
    /// Every coordinate moves together, so Bounds shifts by exactly (dx, dy) for any tool. Because
    /// this uses "with", Id and GroupId carry over, so the moved mark still counts as the same
    /// annotation for undo and grouping.
    /// </summary>
    public Mark Move(double dx, double dy) => this with
    {
        X = X + dx, Y = Y + dy, X2 = X2 + dx, Y2 = Y2 + dy,
        Points = Points.Select(p => new Point(p.X + dx, p.Y + dy)).ToArray()
    };
}
