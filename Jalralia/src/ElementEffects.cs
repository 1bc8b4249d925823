/*
 * Renders a mark once into an offscreen bitmap with its shadow and glow, keeps that bitmap for as
 * long as the same mark object lives, and draws it on later calls. Build turns the mark into a
 * padded pixel mask and makes tinted copies of it. A copy for the glow is first widened by
 * SpreadAlpha. Each copy is then blurred by Tint. The shadow copy goes first, the glow copy second
 * and the mark's own pixels last, all in one frozen bitmap.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jalralia.Core;

namespace Jalralia;

/// <summary>
/// Pixel passes used only for one mark, with memory that ends with that mark.
/// </summary>
public static class ElementEffects
{
    /// <summary>
    /// A finished bitmap together with the canvas rectangle it covers; the rectangle is widened
    /// beyond the mark so the effects have room.
    /// </summary>
    private sealed record Cached(BitmapSource Pixels, Rect Bounds);
    /// <summary>
    /// Keys are compared by reference, so a Mark copied with changes gets its own entry, and each
    /// entry is released when its Mark is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Mark, Cached> Cache = [];

    public static void Draw(DrawingContext target, Mark mark)
    {
        // Build runs only when this mark has no entry yet; if it throws, nothing is stored and the
        // exception leaves Draw.
        var cached = Cache.GetValue(mark, Build);
        target.DrawImage(cached.Pixels, cached.Bounds);
    }

    private static Cached Build(Mark m)
    {
        var bounds = m.Bounds;
        if (m.Tool == "Callout") bounds.Union(new Point(m.X2, m.Y2));
        // The padding is the largest reach of stroke, decoration, shadow or glow, plus 4, whether
        // or not the effects are turned on: Width 2, ShadowSoftness 3 and offsets (4, 4), with no
        // glow, gives max(10, 6 + 8) + 4 = 18.
        double inset = Math.Ceiling(Math.Max(Math.Max(m.Width * 5, m.Tool is "Arrow" or "Line" ? m.DecorationSize : 0),
            Math.Max(m.ShadowSoftness * 2 + Math.Abs(m.ShadowX) + Math.Abs(m.ShadowY),
                     m.GlowSize * 2 + m.GlowWidth)) + 4);
        bounds.Inflate(inset, inset);
        // Snaps to whole pixels: X 10.4 with width 20.2 becomes X 10 with width 22, so the right
        // edge moves from 30.6 to 32.
        bounds = new(Math.Floor(bounds.X), Math.Floor(bounds.Y), Math.Ceiling(bounds.Width) + 1,
            Math.Ceiling(bounds.Height) + 1);
        // The clamp keeps the int cast from overflowing before the size check runs.
        int width = (int)Math.Min(1_000_000, bounds.Width);
        int height = (int)Math.Min(1_000_000, bounds.Height);
        if (!Jalralia.Core.Geometry.ValidImageSize(width, height))
            throw new InvalidOperationException("This element is too large for shadow or glow. Reduce its size or turn its effects off.");

        var mask = new DrawingVisual();
        using (var d = mask.RenderOpen())
        {
            // Moves the padded origin to (0, 0) so the mark lands inside the bitmap.
            d.PushTransform(new TranslateTransform(-bounds.X, -bounds.Y));
            AnnotationRenderer.DrawMarkCore(d, m);
            d.Pop();
        }
        var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(mask);
        var pixels = new byte[width * height * 4];
        rendered.CopyPixels(pixels, width * 4, 0);

        var output = new DrawingVisual();
        using (var d = output.RenderOpen())
        {
            // The shadow copy is offset by (ShadowX, ShadowY) inside the fixed canvas; the padding
            // already includes those offsets.
            if (m.ShadowEnabled)
                d.DrawImage(Tint(pixels, width, height, m.ShadowColour, m.ShadowOpacity, m.ShadowSoftness), new(m.ShadowX, m.ShadowY, width, height));
            if (m.GlowEnabled)
                d.DrawImage(Tint(pixels, width, height, m.GlowColour, m.GlowOpacity, m.GlowSize, (int)m.GlowWidth), new(0, 0, width, height));
            // The unblurred mark is drawn last so that it sits above both effects.
            d.DrawImage(rendered, new(0, 0, width, height));
        }
        var final = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        final.Render(output);
        final.Freeze();
        return new(final, bounds);
    }

    /// <summary>
    /// Widens the alpha channel by taking, for each pixel, the largest alpha within radius pixels
    /// on each side. It does one pass along rows and one along columns, so the area is a square.
    /// Colour bytes are left as they are.
    /// </summary>
    private static void SpreadAlpha(byte[] pixels, int w, int h, int radius)
    {
        var alpha = new byte[w * h];
        for (int i = 0; i < alpha.Length; i++) alpha[i] = pixels[i * 4 + 3];
        var intermediate = new byte[alpha.Length];
        var final = new byte[alpha.Length];
        // Holds the indices of a single row or column, which is why it is sized for the longer
        // side.
        int[] deque = new int[Math.Max(w, h)];
        void Filter(byte[] input, byte[] output, int count, int stride, int offset)
        {
            int start = 0, end = 0, right = -1;
            for (int output_index = 0; output_index < count; output_index++)
            {
                int high = Math.Min(count - 1, output_index + radius);
                // The deque keeps indices whose values decrease, so the front is always the
                // window's maximum; each index is added and removed at most once.
                while (right < high)
                {
                    right++;
                    while (end > start && input[offset + deque[end - 1] * stride] <= input[offset + right * stride]) end--;
                    deque[end++] = right;
                }
                while (end > start && deque[start] < output_index - radius) start++;
                // With radius 1 and inputs 0, 9, 0, 0 the outputs are 9, 9, 9, 0.
                output[offset + output_index * stride] = input[offset + deque[start] * stride];
            }
        }
        for (int row = 0; row < h; row++) Filter(alpha, intermediate, w, 1, row * w);
        for (int column = 0; column < w; column++) Filter(intermediate, final, h, w, column);
        for (int i = 0; i < alpha.Length; i++) pixels[i * 4 + 3] = final[i];
    }

    private static BitmapSource Tint(byte[] silhouette, int w, int h, string hex, double opacity, double radius, int spread = 0)
    {
        var alpha = (byte[])silhouette.Clone();
        if (spread > 0) SpreadAlpha(alpha, w, h, spread);
        if (radius > 0)
        {
            var full = new PixelRect(0, 0, w, h);
            // The blur runs twice at half the radius, clamped to 1–50: radius 7 gives two passes
            // of 4.
            int passRadius = (int)Math.Clamp(Math.Ceiling(radius / 2), 1, 50);
            PixelBlur.Apply(alpha, w, h, full, passRadius);
            PixelBlur.Apply(alpha, w, h, full, passRadius);
        }
        var colour = (Color)ColorConverter.ConvertFromString(hex);
        for (int i = 0; i < alpha.Length; i += 4)
        {
            // The alpha is scaled by opacity and the colour's own alpha, and the channels are then
            // premultiplied. Alpha 200, opacity 0.5 and opaque red give a = 100, R 100, G 0, B 0.
            byte a = (byte)Math.Clamp(Math.Round(alpha[i + 3] * opacity * colour.A / 255), 0, 255);
            alpha[i] = (byte)(colour.B * a / 255);
            alpha[i + 1] = (byte)(colour.G * a / 255);
            alpha[i + 2] = (byte)(colour.R * a / 255);
            alpha[i + 3] = a;
        }
        var output = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, alpha, w * 4);
        output.Freeze();
        return output;
    }
}
