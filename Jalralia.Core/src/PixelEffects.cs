/*
 * Pixelates a rectangle of a BGRA byte image in place. Pixelate walks the region in square blocks
 * anchored at the region's top-left corner. For each block it sums the blue, green and red bytes,
 * then writes the truncated averages back to every pixel of that block.
 */
namespace Jalralia.Core;

public static class PixelEffects
{
    // Mosaic: every block in the region is filled with its average BGR color; alpha is kept.
    public static void Pixelate(byte[] pixels, int width, int height, PixelRect region, int blockSize)
    {
        if (pixels is null || !Geometry.ValidImageSize(width, height) || pixels.Length != (long)width * height * 4L) throw new ArgumentException("Invalid pixel buffer.", nameof(pixels));
        if (region.X < 0 || region.Y < 0 || region.Width < 1 || region.Height < 1 || (long)region.X + region.Width > width || (long)region.Y + region.Height > height) throw new ArgumentException("Invalid pixelation region.", nameof(region));
        // The block size is forced into 1–100, and a size of 1 leaves the region unchanged.
        blockSize = Math.Clamp(blockSize, 1, 100);
        int right = region.X + region.Width, bottom = region.Y + region.Height;
        for (int by = region.Y; by < bottom; by += blockSize)
            for (int bx = region.X; bx < right; bx += blockSize)
            {
                // Blocks at the edge are clipped to the region. A width of 10 with block size 4
                // gives blocks 4, 4 and 2 pixels wide, each averaged over its own pixel count.
                int finalX = Math.Min(bx + blockSize, right), finalY = Math.Min(by + blockSize, bottom);
                // The sums fit in an int: at most 100×100 pixels × 255 = 2,550,000 per channel.
                int sumBlue = 0, sumGreen = 0, sumRed = 0, pixelCount = (finalX - bx) * (finalY - by);
                for (int y = by; y < finalY; y++)
                    for (int x = bx; x < finalX; x++)
                    {
                        int p = (y * width + x) * 4;
                        sumBlue += pixels[p]; sumGreen += pixels[p + 1]; sumRed += pixels[p + 2];
                    }
                byte averageBlue = (byte)(sumBlue / pixelCount), averageGreen = (byte)(sumGreen / pixelCount), averageRed = (byte)(sumRed / pixelCount);
                for (int y = by; y < finalY; y++)
                    for (int x = bx; x < finalX; x++)
                    {
                        int p = (y * width + x) * 4;
                        pixels[p] = averageBlue; pixels[p + 1] = averageGreen; pixels[p + 2] = averageRed;
                    }
            }
    }
}
