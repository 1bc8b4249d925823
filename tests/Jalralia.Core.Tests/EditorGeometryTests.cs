/*
 * Checks the editor's geometry helpers with small numeric cases: marquee hits and group-aware
 * arranging of annotation boxes, clamped moves, arrow-cap shapes and shaft trimming, pixel
 * selection rectangles and ratio fitting, image size limits, and a bounded undo history. Each
 * expected value can be traced by hand from the boxes and arguments.
 */
namespace Jalralia.Core.Tests;

/// <summary>Annotation selection and arrangement, arrow caps, selection rectangles and undo history.</summary>
public sealed class EditorGeometryTests
{
    private static readonly Guid Group = Guid.NewGuid();
    /// <summary>
    /// A and B share a group, so a selection or arrangement that touches one carries the other; C
    /// and D stand alone.
    /// </summary>
    private static readonly AnnotationBox A = new(Guid.NewGuid(), Group, 0, 0, 10, 10);
    private static readonly AnnotationBox B = new(Guid.NewGuid(), Group, 30, 40, 10, 10);
    private static readonly AnnotationBox C = new(Guid.NewGuid(), null, 60, 20, 20, 20);
    private static readonly AnnotationBox D = new(Guid.NewGuid(), null, 90, 0, 10, 60);

    /// <summary>
    /// Edge contact counts: the second marquee touches B only at its corner (40,40) and C only
    /// along x = 60, yet both are hit, while the third reaches neither C nor D.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 5, 5, "AB")]
    [InlineData(40, 30, 20, 10, "ABC")]
    [InlineData(81, 61, 5, 5, "")]
    public void MarqueeHitsTouchedBoxesAndTheirGroups(double x, double y, double width, double height, string expected)
    {
        var hit = AnnotationSelection.Marquee([A, B, C, D], x, y, width, height);
        Assert.Equal(expected, string.Concat(new[] { A, B, C, D }.Select((b, i) => hit.Contains(b.Id) ? "ABCD"[i].ToString() : "")));
    }

    /// <summary>
    /// The A+B unit spans x 0-40, y 0-50 and C spans x 60-80, y 20-40; centring on the overall
    /// middle x = 40, for example, moves the unit by +20 and C by -30, and an unknown action yields
    /// zero deltas.
    /// </summary>
    [Theory]
    [InlineData("Align left", 0, 0, -60, 0)]
    [InlineData("Align right", 40, 0, 0, 0)]
    [InlineData("Align centre", 20, 0, -30, 0)]
    [InlineData("Align top", 0, 0, 0, -20)]
    [InlineData("Align middle", 0, 0, 0, -5)]
    [InlineData("Align bottom", 0, 0, 0, 10)]
    [InlineData("Shuffle", 0, 0, 0, 0)]
    public void AlignMovesGroupsAsOneUnit(string action, double groupX, double groupY, double cx, double cy)
    {
        var deltas = AnnotationSelection.Arrange([A, B, C], action);
        Assert.Equal([new(A.Id, groupX, groupY), new(B.Id, groupX, groupY), new AnnotationDelta(C.Id, cx, cy)], deltas);
    }

    [Fact]
    public void DistributeSpacesUnitsEvenly()
    {
        var left = new AnnotationBox(Guid.NewGuid(), null, 0, 0, 10, 5);
        var middle = new AnnotationBox(Guid.NewGuid(), null, 15, 0, 20, 5);
        var right = new AnnotationBox(Guid.NewGuid(), null, 90, 0, 10, 5);
        // The span 0-100 minus widths totalling 40 leaves two gaps of 30, so the middle box moves
        // from x 15 to 40 (+25); the deltas come back left to right whatever the input order.
        Assert.Equal([new(left.Id, 0, 0), new(middle.Id, 25, 0), new AnnotationDelta(right.Id, 0, 0)], AnnotationSelection.Arrange([right, middle, left], "Distribute horizontally"));
        // Two units, or a single grouped unit, give nothing to arrange.
        Assert.Empty(AnnotationSelection.Arrange([left, right], "Distribute horizontally"));
        Assert.Empty(AnnotationSelection.Arrange([A, B], "Align left"));
        // Widths of 100, 100 and 10 cannot sit apart between the span ends 0 and 110, and the test
        // expects an InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => AnnotationSelection.Arrange([left with { Width = 100 }, middle with { X = 10, Width = 100 }, right with { X = 20 }], "Distribute horizontally"));
    }

    [Fact]
    public void ClampMoveKeepsSelectionOnCanvas()
    {
        // B and C together cover x 30-80, y 20-50 on a 100 by 100 canvas, so dx -50 is cut to -30
        // and dy 500 to 50.
        Assert.Equal((-30d, 50d), AnnotationSelection.ClampMove([B, C], -50, 500, 100, 100));
        Assert.Equal((20d, -5d), AnnotationSelection.ClampMove([B, C], 20, -5, 100, 100));
        Assert.Throws<ArgumentException>(() => AnnotationSelection.ClampMove([], 1, 1, 100, 100));
    }

    /// <summary>
    /// Arrow heads pull both shaft ends in, here to 4 and 96; an open-arrow start moves to 10 while
    /// a circle end stays at 100; heads too big for the 100-long line meet at 50 and mark the shaft
    /// as not contiguous.
    /// </summary>
    [Theory]
    [InlineData("Arrow", "Arrow", 10, 4, 4, 96, true)]
    [InlineData("Open arrow", "Circle", 10, 20, 10, 100, true)]
    [InlineData("Arrow", "Arrow", 50, 60, 50, 50, false)]
    public void ShaftIsPulledBackOnlyForArrowHeads(string start, string end, double size, double width, double startX, double endX, bool contiguous)
    {
        Assert.Equal((new CapPoint(startX, 0), new CapPoint(endX, 0), contiguous), ArrowCapGeometry.Shaft(0, 0, 100, 0, start, end, size, width));
    }

    [Theory]
    [InlineData("None", 0)]
    [InlineData("Bar", 2)]
    [InlineData("Diamond", 4)]
    [InlineData("Square", 4)]
    [InlineData("Circle", 32)]
    public void CapShapesSitAroundTheEndPoint(string style, int points)
    {
        var cap = ArrowCapGeometry.Build(style, 50, 20, 50, 0, 10);
        Assert.Equal(points, cap.Length);
        // Every cap point lies between size / 2 = 5 and about 7.07, which is 5 times root 2, from
        // the end point (50,20).
        Assert.All(cap, p => Assert.InRange(Math.Sqrt((p.X - 50) * (p.X - 50) + (p.Y - 20) * (p.Y - 20)), 4.999, 7.08));
    }

    [Fact]
    public void ArrowHeadPointsBackAlongTheLine()
    {
        // A zero-length line keeps both shaft ends on the point and gives a head no points.
        Assert.Equal((new CapPoint(5, 5), new CapPoint(5, 5), false), ArrowCapGeometry.Shaft(5, 5, 5, 5, "Arrow", "Arrow", 10, 2));
        Assert.Empty(ArrowCapGeometry.Build("Arrow", 5, 5, 5, 5, 10));
        // The filled head puts its tip on the end point and two base points 10 back and 5 to each
        // side; the open head lists the same points as base, tip, base.
        Assert.Equal([new(100, 0), new(90, 5), new CapPoint(90, -5)], ArrowCapGeometry.Build("Arrow", 100, 0, 0, 0, 10));
        Assert.Equal([new(90, 5), new(100, 0), new CapPoint(90, -5)], ArrowCapGeometry.Build("Open arrow", 100, 0, 0, 0, 10));
    }

    /// <summary>
    /// Unknown or null styles, sizes of 0.5 or 101, a NaN or huge coordinate and a zero width are
    /// each rejected.
    /// </summary>
    [Theory]
    [InlineData("Star", 0, 10, 2)]
    [InlineData(null, 0, 10, 2)]
    [InlineData("Arrow", 0, 0.5, 2)]
    [InlineData("Arrow", 0, 101, 2)]
    [InlineData("Arrow", double.NaN, 10, 2)]
    [InlineData("Arrow", 1e200, 10, 2)]
    [InlineData("Arrow", 0, 10, 0)]
    public void InvalidDecorationIsRejected(string? style, double x, double size, double width)
    {
        Assert.Throws<ArgumentException>(() => ArrowCapGeometry.Shaft(x, 0, 100, 0, "None", style, size, width));
    }

    /// <summary>
    /// Corners may come reversed: (5.1,7.9)-(2.4,1) covers x from 2 up to 6 and y from 1 up to 8,
    /// giving 4 by 7, and the second case is clipped to the 100 by 50 image.
    /// </summary>
    [Theory]
    [InlineData(5.1, 7.9, 2.4, 1, 2, 1, 4, 7)]
    [InlineData(-5, -5, 120, 3.5, 0, 0, 100, 4)]
    public void SelectionCoversTouchedPixelsInsideImage(double x1, double y1, double x2, double y2, int x, int y, int width, int height)
    {
        Assert.Equal(new PixelRect(x, y, width, height), Geometry.Selection(x1, y1, x2, y2, 100, 50));
    }

    /// <summary>
    /// 16000 by 2500 is 40,000,000 pixels and passes; one more row, a 16001 side or a zero side
    /// fails.
    /// </summary>
    [Theory]
    [InlineData(16000, 2500, true)]
    [InlineData(16000, 2501, false)]
    [InlineData(16001, 1, false)]
    [InlineData(1, 0, false)]
    public void ValidImageSizeCapsSidesAndArea(int width, int height, bool valid) => Assert.Equal(valid, Geometry.ValidImageSize(width, height));

    [Fact]
    public void HistoryUndoesRedoesAndDropsRedoOnPush()
    {
        var history = new History<int>(0);
        history.Push(1); history.Push(2);
        Assert.Equal(1, history.Undo());
        // Pushing 3 after the undo drops 2 from the redo path; Redo with nothing left returns the
        // current value, and Undo stops at the initial 0.
        history.Push(3);
        Assert.False(history.CanRedo);
        Assert.Equal(3, history.Redo());
        Assert.Equal([1, 0, 0], new[] { history.Undo(), history.Undo(), history.Undo() });
    }

    /// <summary>
    /// After five pushes the kept count is 2 with limit 1 and 3 with limit 3, so undoing bottoms
    /// out at 4 or 3 respectively.
    /// </summary>
    [Theory]
    [InlineData(1, 2)]
    [InlineData(3, 3)]
    public void HistoryKeepsTheNewestWithinItsLimit(int limit, int kept)
    {
        var history = new History<int>(0, limit);
        for (int i = 1; i <= 5; i++) history.Push(i);
        Assert.Equal(kept, history.Count);
        for (int i = 0; i < 5; i++) history.Undo();
        Assert.Equal(6 - kept, history.Current);
    }

    /// <summary>
    /// 16:9 inside 100 by 50 gives 80 by 45; from anchor (50,50) toward (10,20) the square takes
    /// the larger side, 40; ratio pi gives 200 by 64; a 0.4 drag gives an empty rectangle.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 100, 50, 16.0 / 9, 100, 50, 0, 0, 80, 45)]
    [InlineData(50, 50, 10, 20, 1, 100, 100, 10, 10, 40, 40)]
    [InlineData(0, 0, 100, 100, Math.PI, 200, 200, 0, 0, 200, 64)]
    [InlineData(30, 30, 30.4, 30.4, 1, 100, 100, 30, 30, 0, 0)]
    public void FitRatioGrowsFromAnchorTowardPointer(double x1, double y1, double x2, double y2, double ratio, int imageWidth, int imageHeight, int x, int y, int width, int height)
    {
        Assert.Equal(new PixelRect(x, y, width, height), SelectionMath.FitRatio(x1, y1, x2, y2, ratio, imageWidth, imageHeight));
    }

    /// <summary>
    /// With ratio 2, a 50 by 50 selection at (10,10) becomes 90 by 45, reaching the right edge;
    /// selections starting on or past an edge collapse to zero size there.
    /// </summary>
    [Theory]
    [InlineData(10, 10, 50, 50, 10, 10, 90, 45)]
    [InlineData(-5, 120, -1, 10, 0, 100, 0, 0)]
    [InlineData(100, 0, 10, 10, 100, 0, 0, 0)]
    public void ConstrainFitsRatioInsideImage(int sx, int sy, int sw, int sh, int x, int y, int width, int height)
    {
        Assert.Equal(new PixelRect(x, y, width, height), SelectionMath.Constrain(new(sx, sy, sw, sh), 2, 100, 100));
    }

    /// <summary>
    /// Moves stop at the edges: a 20 by 20 box at 90 ends at 80, an x of int.MaxValue moved by 1
    /// lands at 90, and a box wider than the image is cut to 100 wide at x 0.
    /// </summary>
    [Theory]
    [InlineData(90, 90, 20, 20, 5, 0, 80, 80, 20, 20)]
    [InlineData(int.MaxValue, 0, 10, 10, 1, -7, 90, 0, 10, 10)]
    [InlineData(10, 10, 200, 5, 3, 0, 0, 10, 100, 5)]
    public void ClampMoveKeepsRectangleInsideImage(int rx, int ry, int rw, int rh, int dx, int dy, int x, int y, int width, int height)
    {
        Assert.Equal(new PixelRect(x, y, width, height), SelectionMath.ClampMove(new(rx, ry, rw, rh), dx, dy, 100, 100));
    }

    [Theory]
    [InlineData(0, 100, 0)]
    [InlineData(double.NaN, 100, 0)]
    [InlineData(1, 0, 0)]
    [InlineData(1, 100, double.PositiveInfinity)]
    public void SelectionMathRejectsInvalidInput(double ratio, int imageWidth, double x2)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => SelectionMath.FitRatio(0, 0, x2, 10, ratio, imageWidth, 100));
    }
}
