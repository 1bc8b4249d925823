namespace Jalralia.Core;

/// <summary>
/// The tools the editor's side rail offers and how a saved choice of them is read back. Blur and
/// Redact share the Blur button, so Redact has no entry of its own.
/// </summary>
public static class ToolbarLayout
{
    private const string SelectMove = "Select / move";
    /// <summary>
    /// Every rail tool in default order; Select / move comes first.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new[]
    {
        SelectMove, "Area select", "Crop", "Smart select", "Eraser", "Arrow", "Line", "Rectangle",
        "Ellipse", "Highlight", "Pen", "Text", "Callout", "Step", "Blur"
    });
    /// <summary>
    /// The visible tools in saved order. Ids from older or edited settings that the rail does not
    /// know, and repeats, are dropped; Select / move is always kept, first, so the editor always
    /// has a way back to selecting. No saved list means the full default rail.
    /// </summary>
    public static IReadOnlyList<string> Resolve(IEnumerable<string>? saved) =>
        saved is null ? All : Array.AsReadOnly(saved.Where(All.Contains).Prepend(SelectMove).Distinct().ToArray());
    /// <summary>
    /// The tools left for the More tools menu, in default order.
    /// </summary>
    public static IReadOnlyList<string> Hidden(IEnumerable<string> visible) => Array.AsReadOnly(All.Except(visible).ToArray());
}
