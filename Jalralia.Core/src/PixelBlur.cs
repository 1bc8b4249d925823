/*
 * Blurs a rectangle of a 4-byte-per-pixel image in place, with a radius clamped to 1–50. Apply
 * first averages each row of the region into a region-sized scratch buffer, then averages that
 * buffer's columns back into the image. Each output byte is therefore the mean of a square window
 * clipped to the region's edges.
 */
namespace Jalralia.Core;

public static class PixelBlur
{
    // Selective blur: mean filter via a horizontal then vertical sliding window over the region
    // only. Pixels outside the region are neither read nor written.
    public static void Apply(byte[] pixels, int width, int height, PixelRect region, int radius)
    {
        if (!Geometry.ValidImageSize(width, height) || pixels.Length != (long)width * height * 4L) throw new ArgumentException("Invalid pixel buffer.");
        if (region.X < 0 || region.Y < 0 || region.Width < 1 || region.Height < 1 || (long)region.X + region.Width > width || (long)region.Y + region.Height > height) throw new ArgumentException("Invalid blur region.");
        radius = Math.Clamp(radius, 1, 50);
        int rw = region.Width, rh = region.Height;
        // The scratch buffer holds the row averages, so the vertical pass reads finished
        // horizontal results rather than values it has already overwritten.
        var tmp = new byte[rw * rh * 4];
        for (int row = 0; row < rh; row++) for (int ch = 0; ch < 4; ch++)
        {
            int sum = 0;
            // Seeds the running sum for column 0 with columns 0 through radius, clipped to the
            // region width.
            for (int i = 0; i <= Math.Min(radius, rw - 1); i++) sum += pixels[((region.Y + row) * width + region.X + i) * 4 + ch];
            for (int col = 0; col < rw; col++)
            {
                // The divisor counts only columns inside the region. With rw = 5 and radius 2,
                // column 0 divides by 3 (columns 0–2) and column 2 divides by 5. All four
                // channels, alpha included, are averaged, and integer division truncates.
                tmp[(row * rw + col) * 4 + ch] = (byte)(sum / (Math.Min(rw - 1, col + radius) - Math.Max(0, col - radius) + 1));
                // Slides the window one column: the column leaving on the left is subtracted, and
                // the one entering on the right is added.
                int remove = col - radius, add = col + radius + 1;
                if (remove >= 0) sum -= pixels[((region.Y + row) * width + region.X + remove) * 4 + ch];
                if (add < rw) sum += pixels[((region.Y + row) * width + region.X + add) * 4 + ch];
            }
        }
        for (int col = 0; col < rw; col++) for (int ch = 0; ch < 4; ch++)
        {
            int sum = 0;
            for (int i = 0; i <= Math.Min(radius, rh - 1); i++) sum += tmp[(i * rw + col) * 4 + ch];
            for (int row = 0; row < rh; row++)
            {
                pixels[((region.Y + row) * width + region.X + col) * 4 + ch] = (byte)(sum / (Math.Min(rh - 1, row + radius) - Math.Max(0, row - radius) + 1));
                int remove = row - radius, add = row + radius + 1;
                if (remove >= 0) sum -= tmp[(remove * rw + col) * 4 + ch];
                if (add < rh) sum += tmp[(add * rw + col) * 4 + ch];
            }
        }
    }
}
