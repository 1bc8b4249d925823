/*
 * Provides editor drawing helpers: a point-to-segment distance, a style swatch that redraws a mark
 * with fixed geometry, a surface whose painting is delegated to the editor window, and a preview
 * of one arrow endpoint style with its name.
 */
using Jalralia.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace Jalralia;
public sealed partial class EditorWindow : Window
{
    /// <summary>
    /// Projects p onto ab and clamps t to [0,1] so the nearest point stays on the segment; a
    /// near-zero segment uses distance to a. For example, a=(0,0), b=(10,0), p=(15,0) gives t=1.5,
    /// clamped to 1, so the distance is 5.
    /// </summary>
    internal static double DistanceToSegment(Point p, Point a, Point b) { Vector c = b - a; if (c.LengthSquared < .001) return (p - a).Length; double t = Math.Clamp(Vector.Multiply(p - a, c) / c.LengthSquared, 0, 1); return (p - (a + c * t)).Length; }
    bool HitsDownPoint(Mark m) => Hit(m, down);
    sealed class StylePreview : FrameworkElement
    {
        readonly Mark mark;
        public StylePreview(Mark mark) { this.mark = mark; Width = 44; Height = 30; }
        protected override void OnRender(DrawingContext dc)
        {
            // Fits the mark into the 44x30 box and clears the text, shadow and glow so that only
            // the style shows. Callout, Step, Text and Pen then get their own geometry or sample
            // content.
            var m = mark with { X = 4, Y = 4, X2 = 39, Y2 = 24, BoxWidth = 34, BoxHeight = 20, Text = "", Rtf = "", TextPadding = 0, Radius = 4, Size = 20, ShadowEnabled = false, GlowEnabled = false }; if (m.Tool == "Callout") m = m with { BoxWidth = 29, BoxHeight = 18, X2 = 38, Y2 = 28 }; else if (m.Tool == "Step") m = m with { X = 22, Y = 15, Text = "1" }; else if (m.Tool == "Text") m = m with { Text = "Aa", FontSize = 14 }; else if (m.Tool == "Pen") m = m with { Points = new[] { new Point(5, 23), new Point(17, 6), new Point(26, 22), new Point(39, 7) } }; AnnotationRenderer.DrawMark(dc, m);
        }
    }
    sealed class EditorSurface : FrameworkElement
    {
        readonly EditorWindow editor;
        public EditorSurface(EditorWindow editor) { this.editor = editor; Focusable = true; Cursor = Cursors.Cross; }
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Invalidating this surface repaints whatever the editor's Draw produces.
            editor.Draw(dc);
        }
    }
}
public sealed record EndpointOption(string Style, bool IsStart);
public sealed class EndpointPreview : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any change to either property rerun OnRender.
    /// </summary>
    public static readonly DependencyProperty StyleNameProperty = DependencyProperty.Register(nameof(StyleName), typeof(string), typeof(EndpointPreview), new FrameworkPropertyMetadata("None", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty IsStartProperty = DependencyProperty.Register(nameof(IsStart), typeof(bool), typeof(EndpointPreview), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public string StyleName { get => (string)GetValue(StyleNameProperty); set => SetValue(StyleNameProperty, value); }
    public bool IsStart { get => (bool)GetValue(IsStartProperty); set => SetValue(IsStartProperty, value); }
    public EndpointPreview() { Width = 112; Height = 36; IsHitTestVisible = false; }
    /// <summary>
    /// IsStart puts the style on the start or the end, and the other end gets None. The label is
    /// centred at x=56, half of the 112 width.
    /// </summary>
    protected override void OnRender(DrawingContext dc) { var pen = new Pen(Ui.Ink, 1.6); var mark = new Mark("Line", 15, 11, 97, 11, Ui.Ink.Color, 1.6, "", 24) { StartDecoration = IsStart ? StyleName : "None", EndDecoration = IsStart ? "None" : StyleName, DecorationSize = 13 }; ArrowDecorations.DrawShaft(dc, mark, pen); ArrowDecorations.Draw(dc, mark, Ui.Ink, pen); var text = new FormattedText(StyleName, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Ui.Ink, VisualTreeHelper.GetDpi(this).PixelsPerDip); dc.DrawText(text, new Point(56 - text.Width / 2, 22)); }
}
