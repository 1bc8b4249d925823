/*
 * Computes pixel-rectangle selections inside an image of a given size. Constrain and FitRatio
 * reduce their input to an anchor point, a desired size and a growth direction, then hand these to
 * Fit, which sizes a rectangle of the requested aspect ratio from the dominant desired dimension,
 * capped by the room left in the image. ClampMove shifts an existing rectangle while keeping it
 * inside the image. Each public method throws ArgumentOutOfRangeException for non-positive image
 * dimensions.
 */
namespace Jalralia.Core;

public static class SelectionMath
{
    /// <summary>
    /// Grows right and down from the clamped origin; width and height are first cut to the room
    /// left in the image, so an oversized selection shrinks rather than moves.
    /// </summary>
    public static PixelRect Constrain(PixelRect selection, double ratio, int imageWidth, int imageHeight)
    {
        Validate(ratio, imageWidth, imageHeight);
        var x = Math.Clamp(selection.X, 0, imageWidth);
        var y = Math.Clamp(selection.Y, 0, imageHeight);
        if (selection.Width <= 0 || selection.Height <= 0) return new(x, y, 0, 0);
        return Fit(x, y, Math.Min(selection.Width, imageWidth - x), Math.Min(selection.Height, imageHeight - y), 1, 1, ratio, imageWidth, imageHeight);
    }

    /// <summary>
    /// (x1, y1) is the anchor and (x2, y2) the drag point; dragging left or up gives a negative
    /// sign, so Fit builds the rectangle back from the anchor.
    /// </summary>
    public static PixelRect FitRatio(double x1, double y1, double x2, double y2, double ratio, int imageWidth, int imageHeight)
    {
        Validate(ratio, imageWidth, imageHeight);
        if (!double.IsFinite(x1) || !double.IsFinite(y1) || !double.IsFinite(x2) || !double.IsFinite(y2))
            throw new ArgumentOutOfRangeException(nameof(x1), "Selection coordinates must be finite.");
        var x = Coordinate(x1, imageWidth);
        var y = Coordinate(y1, imageHeight);
        var toX = Coordinate(x2, imageWidth);
        var toY = Coordinate(y2, imageHeight);
        if (x == toX && y == toY) return new(x, y, 0, 0);
        return Fit(x, y, Math.Abs(toX - x), Math.Abs(toY - y), toX < x ? -1 : 1, toY < y ? -1 : 1, ratio, imageWidth, imageHeight);
    }

    public static PixelRect ClampMove(PixelRect rect, int dx, int dy, int imageWidth, int imageHeight)
    {
        ValidateImage(imageWidth, imageHeight);
        var width = Math.Clamp(rect.Width, 0, imageWidth);
        var height = Math.Clamp(rect.Height, 0, imageHeight);
        // The sum is taken in long so an extreme dx cannot overflow before clamping; width is
        // already clamped to the image, so the upper bound never goes below zero.
        var x = (int)Math.Clamp((long)rect.X + dx, 0, imageWidth - width);
        var y = (int)Math.Clamp((long)rect.Y + dy, 0, imageHeight - height);
        return new(x, y, width, height);
    }

    private static PixelRect Fit(int x, int y, int desiredWidth, int desiredHeight, int signX, int signY, double ratio, int imageWidth, int imageHeight)
    {
        // Room is measured from the anchor toward the growth direction: to the left edge when
        // growing left, to the right edge otherwise.
        var maxWidth = signX < 0 ? x : imageWidth - x;
        var maxHeight = signY < 0 ? y : imageHeight - y;
        if (maxWidth == 0 || maxHeight == 0) return new(x, y, 0, 0);

        var (ratioWidth, ratioHeight) = RatioUnit(ratio);
        // Integer division counts whole ratio units that fit; it is 0 when RatioUnit found no unit
        // or not even one unit fits, which sends the code to the fractional branch.
        var maxScale = ratioWidth > 0 ? Math.Min(maxWidth / ratioWidth, maxHeight / ratioHeight) : 0;
        int width, height;
        if (maxScale > 0)
        {
            // The larger scale wins, so the dominant drag dimension decides the size. For ratio
            // 1.5 the unit is 3x2; a 100x50 drag with 200x200 room gives max(33.33, 25), floored
            // to 33, so 99x66. The 1e-9 keeps a value like 32.9999999999 from floating error from
            // flooring to 32.
            var desiredScale = Math.Max((double)desiredWidth / ratioWidth, (double)desiredHeight / ratioHeight);
            var scale = (int)Math.Min(maxScale, Math.Max(1, Math.Floor(desiredScale + 1e-9)));
            width = ratioWidth * scale;
            height = ratioHeight * scale;
        }
        else
        {
            // Without an integer unit the ratio is kept only approximately: height is chosen in
            // floating point, capped by the height room and by the width room divided by ratio,
            // then rounded and clamped to at least one pixel each.
            var targetHeight = Math.Max(desiredWidth / ratio, desiredHeight);
            var constrainedHeight = Math.Min(targetHeight, Math.Min(maxHeight, maxWidth / ratio));
            width = (int)Math.Clamp(Math.Round(constrainedHeight * ratio), 1, maxWidth);
            height = (int)Math.Clamp(Math.Round(constrainedHeight), 1, maxHeight);
        }
        // When growing left or up, the rectangle ends at the anchor instead of starting there.
        return new(signX < 0 ? x - width : x, signY < 0 ? y - height : y, width, height);
    }

    private static (int Width, int Height) RatioUnit(double ratio)
    {
        // Finds the first height from 1 to 1000 whose rounded width matches ratio within a
        // relative tolerance: for 1.5, height 1 gives width 2 (off by 0.5), height 2 gives width
        // 3, so the unit is 3x2. No match returns (0, 0).
        for (var height = 1; height <= 1000; height++)
        {
            var width = Math.Round(ratio * height);
            if (width is < 1 or > int.MaxValue) continue;
            if (Math.Abs(width / height - ratio) <= 1e-10 * Math.Max(1, ratio)) return ((int)width, height);
        }
        return (0, 0);
    }

    /// <summary>
    /// Clamping before rounding keeps the result inside 0..limit; halves round away from zero, so
    /// 2.5 becomes 3.
    /// </summary>
    private static int Coordinate(double value, int limit) => (int)Math.Round(Math.Clamp(value, 0, limit), MidpointRounding.AwayFromZero);

    private static void Validate(double ratio, int width, int height)
    {
        ValidateImage(width, height);
        if (!double.IsFinite(ratio) || ratio <= 0)
            throw new ArgumentOutOfRangeException(nameof(ratio), "Aspect ratio must be finite and positive.");
    }

    private static void ValidateImage(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Image dimensions must be positive.");
    }
}
