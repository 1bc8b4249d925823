using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jalralia.Core;

namespace Jalralia;

/// <summary>
/// One open screenshot tab. The editor window forwards its editing state to the active document,
/// so each tab keeps its own image, annotations, undo history, selection, tool and view.
/// </summary>
public sealed class EditorDocument
{
    internal BitmapSource image;
    internal List<Mark> marks;
    /// <summary>
    /// Starts at the opened state, so undo never goes back past what was opened.
    /// </summary>
    internal History<Snapshot> history;
    internal StepSession steps;
    internal Mark style, calloutStyle;
    internal HistoryStore? captureHistory;
    internal string? historyId;
    internal string documentName;
    internal bool dirty;
    internal string tool = "Select / move";
    internal BitmapSource? renderCache;
    internal double scale = 1;
    internal Rect? area;
    internal double cropRatio;
    internal bool thirds, arrangeTab;
    internal HashSet<Guid> selectedIds = [], countedAnnotations = [];
    internal int committedEdits;
    internal byte[]? selectionMask;
    internal BitmapSource? maskPreview;
    /// <summary>
    /// The selection mode is lower-cased into PixelSelection.Combine, which accepts only replace,
    /// add and subtract.
    /// </summary>
    internal string eraserMode = "Elements", selectionMode = "Replace";
    internal bool smartContiguous = true, brushSquare, eraseSolid;
    internal int smartTolerance = 32;
    internal double brushSize = 24, brushSoftness = .2;
    internal Color eraseColour = Colors.White;
    /// <summary>
    /// The zoom choice and scroll offsets are kept here while another tab is shown; index 0 is
    /// "Fit".
    /// </summary>
    internal int ZoomIndex { get; set; }
    internal double HorizontalOffset { get; set; }
    internal double VerticalOffset { get; set; }

    /// <summary>
    /// Callers that pass a document pass its image too. A tab with neither a document nor a
    /// display name is a new capture or a pasted image that nothing has saved yet, so it starts
    /// unsaved.
    /// </summary>
    public EditorDocument(BitmapSource image, Store store, Snapshot? document, HistoryStore? captureHistory, string? historyId, string? displayName)
    {
        this.image = image;
        marks = [.. document?.Marks ?? []];
        history = new History<Snapshot>(new Snapshot(image, marks.ToArray()));
        steps = new StepSession(marks);
        var s = store.Settings;
        var colour = (Color)ColorConverter.ConvertFromString(s.Colour);
        // The shape style is read back from what RememberStyle writes to the settings.
        style = new Mark("Rectangle", 0, 0, 0, 0, colour, s.Stroke)
        {
            Radius = s.RectangleRadius, Fill = s.ShapeFill, FillOpacity = s.ShapeFillOpacity, Dashed = s.ShapeDashed,
            BlurStyle = s.BlurStyle, BlurStrength = s.BlurStrength
        };
        // New callouts are opaque white bubbles outlined in the settings colour, within the
        // ranges the callout panel offers.
        calloutStyle = new Mark("Callout", 0, 0, 0, 0, colour, 2) { Fill = "#FFFFFF", FillOpacity = 1, Radius = 10, TextBorder = true };
        this.captureHistory = captureHistory;
        this.historyId = historyId;
        documentName = displayName ?? $"Capture {DateTime.Now:HH:mm}";
        dirty = document is null && displayName is null;
    }

    /// <summary>
    /// Writes this tab's current state as a new revision of its history entry. A tab without an
    /// entry (history was off when it was captured, or a pasted image) gets one only when the user
    /// explicitly chose to keep it; copies and saves otherwise leave history alone.
    /// </summary>
    internal void RetainHistory(Func<BitmapSource> render, bool explicitlyKeep)
    {
        if (captureHistory is null) return;
        if (historyId is null)
        {
            if (!explicitlyKeep) return;
            historyId = captureHistory.Add(image, documentName);
        }
        captureHistory.Update(historyId, new Snapshot(image, marks.ToArray()), render());
    }
}
