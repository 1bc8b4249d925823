/*
 * Runs the pixel routines on tiny BGRA buffers, four bytes per pixel, where each expected byte can
 * be worked out by hand: region-limited blur and pixelate, colour selection by global match or
 * flood fill, mask combining, brushing, blending, bounds and inversion.
 */
namespace Jalralia.Core.Tests;

/// <summary>Blur, pixelate and the pixel-selection mask on small BGRA buffers.</summary>
public sealed class PixelTests
{
    /// <summary>One BGRA pixel per value, all four channels set to it.</summary>
    private static byte[] Grey(params byte[] values) => values.SelectMany(v => new[] { v, v, v, v }).ToArray();

    [Fact]
    public void BlurAveragesWithinRegionOnly()
    {
        var pixels = Grey(0, 30, 60, 90, 200);
        // With radius 1 inside the first four pixels, the ends average only neighbours in the
        // region, (0+30)/2 = 15 and (60+90)/2 = 75, and the 200 outside stays put.
        PixelBlur.Apply(pixels, 5, 1, new PixelRect(0, 0, 4, 1), 1);
        Assert.Equal(Grey(15, 30, 60, 75, 200), pixels);
    }

    [Fact]
    public void BlurRunsVerticallyToo()
    {
        var pixels = Grey(0, 90, 30, 0);
        // With the last argument 0 every pixel still becomes 30, the mean of all four (120 / 4),
        // so values mix down columns as well as along rows.
        PixelBlur.Apply(pixels, 2, 2, new PixelRect(0, 0, 2, 2), 0);
        Assert.Equal(Grey(30, 30, 30, 30), pixels);
    }

    [Fact]
    public void PixelateFillsClippedBlocksAndKeepsAlpha()
    {
        var pixels = new byte[] { 10, 20, 30, 1, 11, 40, 50, 2, 100, 100, 100, 3, 7, 7, 7, 4 };
        // The first 2-pixel block averages to 10 (from 10.5), 30 and 40 but keeps alphas 1 and 2;
        // the clipped one-pixel block and the pixel outside the region are unchanged.
        PixelEffects.Pixelate(pixels, 4, 1, new PixelRect(0, 0, 3, 1), 2);
        Assert.Equal(new byte[] { 10, 30, 40, 1, 10, 30, 40, 2, 100, 100, 100, 3, 7, 7, 7, 4 }, pixels);
    }

    /// <summary>
    /// Rejected: a 4-byte buffer for a 2 by 1 image, a region wider than the image, one starting
    /// below or left of it, and one of zero width.
    /// </summary>
    [Theory]
    [InlineData(4, 0, 0, 2, 1)]
    [InlineData(8, 0, 0, 3, 1)]
    [InlineData(8, 0, 1, 1, 1)]
    [InlineData(8, -1, 0, 1, 1)]
    [InlineData(8, 0, 0, 0, 1)]
    public void PixelEffectsRejectBadBuffersAndRegions(int bytes, int x, int y, int width, int height)
    {
        var region = new PixelRect(x, y, width, height);
        Assert.Throws<ArgumentException>(() => PixelBlur.Apply(new byte[bytes], 2, 1, region, 1));
        Assert.Throws<ArgumentException>(() => PixelEffects.Pixelate(new byte[bytes], 2, 1, region, 2));
    }

    /// <summary>
    /// Globally every 100 matches; the tolerance-0 flood stays on the seed since index 3 is on the
    /// next row; tolerance 45 admits 55 and 60 but not 50, so the fill runs down and round to
    /// (0,0).
    /// </summary>
    [Theory]
    [InlineData(false, 0, new byte[] { 255, 0, 255, 255, 0, 0 })]
    [InlineData(true, 0, new byte[] { 0, 0, 255, 0, 0, 0 })]
    [InlineData(true, 45, new byte[] { 255, 0, 255, 255, 255, 255 })]
    public void SelectMatchesSeedColourGloballyOrByFloodWithoutRowWrap(bool contiguous, int tolerance, byte[] expected)
    {
        // 3 x 2: the seed at (2,0) has a matching pixel at (0,0) and, across the row edge, at (0,1).
        var pixels = Grey(100, 50, 100, 100, 55, 60);
        Assert.Equal(expected, PixelSelection.Select(pixels, 3, 2, 2, 0, tolerance, contiguous));
    }

    [Fact]
    public void SelectComparesAlphaToo()
    {
        var pixels = new byte[] { 9, 9, 9, 255, 9, 9, 9, 0 };
        // The colours match but the alphas differ by 255, past tolerance 254; a seed at x 2 lies
        // outside a 2-wide image.
        Assert.Equal(new byte[] { 255, 0 }, PixelSelection.Select(pixels, 2, 1, 0, 0, 254, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => PixelSelection.Select(pixels, 2, 1, 2, 0, 0, true));
    }

    /// <summary>
    /// Add keeps the larger byte at each position, and subtract floors at zero, so 0 - 255 gives 0.
    /// </summary>
    [Theory]
    [InlineData("replace", new byte[] { 255, 50, 0 })]
    [InlineData("add", new byte[] { 255, 100, 255 })]
    [InlineData("subtract", new byte[] { 0, 50, 255 })]
    public void CombineModes(string mode, byte[] expected)
    {
        var current = new byte[] { 0, 100, 255 };
        PixelSelection.Combine(current, [255, 50, 0], mode);
        Assert.Equal(expected, current);
    }

    [Fact]
    public void CombineRejectsUnknownModeAndMismatch()
    {
        Assert.Throws<ArgumentException>(() => PixelSelection.Combine([1], [1], "intersect"));
        Assert.Throws<ArgumentException>(() => PixelSelection.Combine([1], [1, 2], "add"));
    }

    [Theory]
    [InlineData(false, new[] { 7, 11, 12, 13, 17 })]
    [InlineData(true, new[] { 6, 7, 8, 11, 12, 13, 16, 17, 18 })]
    public void BrushCoversPixelCentresWithinRadius(bool square, int[] expected)
    {
        var mask = new byte[25];
        // Pixel centres sit at i + 0.5, so the centre pixel is (2,2); size 2 takes its four
        // neighbours at distance 1 but not the diagonals at about 1.41, while the square takes the
        // full 3 by 3 block.
        PixelSelection.Brush(mask, 5, 5, 2.5, 2.5, 2, square, 0);
        Assert.Equal(expected, Enumerable.Range(0, 25).Where(i => mask[i] == 255));
        Assert.Equal(expected.Length, mask.Count(v => v != 0));
    }

    [Fact]
    public void SoftBrushFadesAndNeverLowers()
    {
        var mask = new byte[25];
        mask[11] = 200;
        PixelSelection.Brush(mask, 5, 5, 2.5, 2.5, 4, false, 1);
        // The centre gets 255, index 11 keeps its higher 200, index 7 fades to 128 and the corner
        // gets 0; a softness of 1.5 is out of range.
        Assert.Equal(new byte[] { 255, 200, 128, 0 }, new[] { mask[12], mask[11], mask[7], mask[0] });
        Assert.Throws<ArgumentException>(() => PixelSelection.Brush(mask, 5, 5, 1, 1, 2, false, 1.5));
    }

    [Fact]
    public void ApplyBlendsByCoverageAndAlpha()
    {
        var pixels = new byte[] { 255, 255, 255, 255, 0, 0, 0, 0, 1, 2, 3, 4 };
        // Coverage 128 of 255 blends white toward black to 127, full coverage replaces the pixel
        // with 10, 20, 30, 200, and zero coverage leaves it alone.
        PixelSelection.Apply(pixels, [128, 255, 0], 0, 0, 0, 255);
        PixelSelection.Apply(pixels, [0, 255, 0], 10, 20, 30, 200);
        Assert.Equal(new byte[] { 127, 127, 127, 255, 10, 20, 30, 200, 1, 2, 3, 4 }, pixels);
    }

    [Fact]
    public void BoundsAndInvert()
    {
        var mask = new byte[12];
        mask[1] = 255; mask[11] = 1;
        // Any non-zero value counts, so mask[1] at (1,0) and the 1 at (3,2) give a 3 by 3 box
        // starting at x 1.
        Assert.Equal(new PixelRect(1, 0, 3, 3), PixelSelection.Bounds(mask, 4, 3));
        // Inverting maps each value v to 255 - v, so 1 becomes 254.
        PixelSelection.Invert(mask);
        Assert.Equal(new byte[] { 255, 0, 255 }, mask[..3]);
        Assert.Equal(254, mask[11]);
        Assert.Equal(new PixelRect(0, 0, 0, 0), PixelSelection.Bounds(new byte[12], 4, 3));
        Assert.Throws<ArgumentException>(() => PixelSelection.Bounds(mask, 3, 3));
    }
}
