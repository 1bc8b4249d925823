/*
 * Computes selection sets and move offsets for rectangular annotations that may share a group id.
 * Expand and Marquee widen a hit set so that picking one member of a group picks every member.
 * Bounds gives the enclosing rectangle that ClampMove and Arrange work from. Arrange treats each
 * group, or each ungrouped box, as one unit and returns per-box offsets rather than new positions,
 * so callers add them to the current coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalralia.Core;

public readonly record struct AnnotationBox(Guid Id, Guid? GroupId, double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
}

public readonly record struct AnnotationDelta(Guid Id, double X, double Y);

public static class AnnotationSelection
{
    /// <summary>
    /// Works in two passes: it collects the group ids of directly selected boxes, then returns
    /// every box that is selected or belongs to one of those groups. Ids that match no box are
    /// dropped.
    /// </summary>
    public static HashSet<Guid> Expand(
        IEnumerable<AnnotationBox> boxes, IEnumerable<Guid> ids)
    {
        var all = boxes.ToArray();
        var selected = ids.ToHashSet();
        var groups = all
            .Where(b => selected.Contains(b.Id) && b.GroupId is not null)
            .Select(b => b.GroupId!.Value)
            .ToHashSet();
        return all
            .Where(b => selected.Contains(b.Id) ||
                (b.GroupId is Guid g && groups.Contains(g)))
            .Select(b => b.Id)
            .ToHashSet();
    }

    /// <summary>
    /// The result carries an empty Id and no group. For example, boxes (10,10,5,5) and (20,0,4,4)
    /// give X 10, Y 0, Width 14, Height 15.
    /// </summary>
    public static AnnotationBox Bounds(IEnumerable<AnnotationBox> boxes)
    {
        var all = boxes.ToArray();
        if (all.Length == 0)
            throw new ArgumentException("Select at least one annotation.");

        var left = all.Min(b => b.X); var top = all.Min(b => b.Y);
        return new AnnotationBox(Guid.Empty, null, left, top,
            all.Max(b => b.Right) - left,
            all.Max(b => b.Bottom) - top);
    }

    /// <summary>
    /// Keeps the selection's bounds inside the area from 0 to width and 0 to height. Because each
    /// lower limit is at most 0 and each upper limit at least 0, Math.Clamp never gets an inverted
    /// range. For example, bounds X 10 and Right 90 in a width of 100 allow dx from -10 to 10.
    /// </summary>
    public static (double X, double Y) ClampMove(
        IEnumerable<AnnotationBox> boxes, double dx, double dy,
        double width, double height)
    {
        var bounds = Bounds(boxes);
        return (
            Math.Clamp(dx, Math.Min(0, -bounds.X), Math.Max(0, width - bounds.Right)),
            Math.Clamp(dy, Math.Min(0, -bounds.Y), Math.Max(0, height - bounds.Bottom))
        );
    }

    /// <summary>
    /// The overlap test is inclusive, so boxes that only touch the marquee edge are hit. The hits
    /// are then widened to their whole groups.
    /// </summary>
    public static HashSet<Guid> Marquee(
        IEnumerable<AnnotationBox> boxes, double x, double y,
        double width, double height)
    {
        var all = boxes.ToArray();
        return Expand(all, all.Where(b =>
            b.Right >= x && b.X <= x + width &&
            b.Bottom >= y && b.Y <= y + height).Select(b => b.Id));
    }

    public static IReadOnlyList<AnnotationDelta> Arrange(
        IEnumerable<AnnotationBox> boxes, string action)
    {
        var all = boxes.ToArray();
        if (all.Length < 2) return Array.Empty<AnnotationDelta>();
        // The tuple key keeps an ungrouped box's own id apart from group ids, so it never merges
        // with a group whose id has the same value.
        var units = all
            .GroupBy(b => b.GroupId is Guid g ? (true, g) : (false, b.Id))
            .Select(g => (Members: g.ToArray(), Bounds: Bounds(g))).ToArray();
        // When every box belongs to one group there is nothing to arrange relative to.
        if (units.Length < 2) return Array.Empty<AnnotationDelta>();
        var bounds = Bounds(all); var result = new List<AnnotationDelta>();
        bool horizontal = action == "Distribute horizontally";
        bool vertical = action == "Distribute vertically";
        if (horizontal || vertical)
        {
            // Distribution needs at least three units, because the two outer units stay put. With
            // only two units it returns no offsets.
            if (units.Length < 3) return result;
            units = horizontal
                ? [.. units.OrderBy(u => u.Bounds.X)]
                : [.. units.OrderBy(u => u.Bounds.Y)];
            double bodySpan = horizontal ? bounds.Width : bounds.Height;
            double unitSpan = units.Sum(u => horizontal ? u.Bounds.Width : u.Bounds.Height);
            // For example, bounds width 100 and unit widths 10, 20 and 10 give a gap of (100-40)/2
            // = 30, placing the units at offsets 0, 40 and 90. The gap is negative when the units
            // overlap enough.
            double gap = (bodySpan - unitSpan) / (units.Length - 1);
            double cursor = horizontal ? bounds.X : bounds.Y;
            double start = horizontal ? bounds.X : bounds.Y, end = horizontal ? bounds.Right : bounds.Bottom;
            foreach (var u in units)
            {
                double span = horizontal ? u.Bounds.Width : u.Bounds.Height;
                // The tiny tolerance absorbs floating-point error. A large negative gap can move
                // the cursor back before start, which throws.
                if (cursor < start - 0.0000001 || cursor + span > end + 0.0000001)
                    throw new InvalidOperationException(
                        "Cannot distribute these overlapping annotations within their current bounds. Separate or reduce the overlapping annotations and try again.");
                // Every member of a unit gets the same shift, so the layout inside a group is
                // kept.
                double shift = cursor - (horizontal ? u.Bounds.X : u.Bounds.Y);
                result.AddRange(u.Members.Select(b => new AnnotationDelta(
                    b.Id, horizontal ? shift : 0, vertical ? shift : 0)));
                cursor += span + gap;
            }
            return result;
        }
        // Each unit's edge or centre is moved to the matching edge or centre of the overall
        // bounds. An unrecognised action gives zero offsets for every box. For example, with
        // "Align centre", bounds X 0 and width 100, a unit at X 10 with width 20 gets x = 50-10-10
        // = 30.
        foreach (var u in units)
        {
            var unitBounds = u.Bounds;
            double x = action switch
            {
                "Align left" => bounds.X - unitBounds.X,
                "Align centre" => bounds.X + bounds.Width / 2 - unitBounds.X - unitBounds.Width / 2,
                "Align right" => bounds.Right - unitBounds.Right,
                _ => 0
            };
            double y = action switch
            {
                "Align top" => bounds.Y - unitBounds.Y,
                "Align middle" => bounds.Y + bounds.Height / 2 - unitBounds.Y - unitBounds.Height / 2,
                "Align bottom" => bounds.Bottom - unitBounds.Bottom,
                _ => 0
            };
            result.AddRange(u.Members.Select(b => new AnnotationDelta(b.Id, x, y)));
        }
        return result;
    }
}
