/*
 * Builds the editor's arrow-endpoint and arrange panels, the right-click canvas menu, annotation
 * copy and paste, pixel blur and redaction over a selection mask, the recent-captures strip, and
 * the geometry for handles, resizing and hit-testing. These methods share the window's marks list,
 * the selected index, the current image, the zoom scale and the active tool. Commands that change
 * annotations or pixels call Commit and then BuildProperties, so the properties panel is rebuilt
 * from the updated state. Pointer and menu entry points call CancelGesture first, so a
 * half-finished drag never mixes with the new command.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Text.Json;
using Jalralia.Core;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using CColor = System.Windows.Media.Color;
using WBrush = System.Windows.Media.Brush;
using SBrush = System.Windows.Media.SolidColorBrush;
using WImage = System.Windows.Media.ImageSource;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using FormsClipboard = System.Windows.Forms.Clipboard;
using WindowsClipboard = System.Windows.Clipboard;

namespace Jalralia;

public sealed partial class EditorWindow : Window
{
    readonly TextBlock achievementNotice = new() { Margin = new Thickness(14, 8, 14, 8), Visibility = Visibility.Collapsed }; readonly DispatcherTimer achievementTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// ElementClipboard is the custom clipboard format name. CopyElements writes it, and
    /// PasteClipboard and the canvas menu check for it.
    /// </summary>
    const string ElementClipboard = "Jalralia.EditableElements.v1"; readonly StackPanel recentStrip = new() { Orientation = Orientation.Horizontal }; Expander? recentExpander; bool dragging, erased; Point down; Mark? pending, movingOriginal; Mark[]? movingAnnotations; Rect? annotationMarquee; Guid[] marqueeOriginal = []; bool marqueeAdd; Rect? originalArea; int handle; bool moveArea; readonly List<Point> penPoints = [];
    readonly TextBlock documentCaption = new() { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = "Active screenshot tab" };
    byte[]? brushMask, brushSource; BitmapSource? brushOriginal; Point brushLast, pointer; bool pixelGesture;
    readonly StackPanel documentTabs = new() { Orientation = Orientation.Horizontal }; bool switchingDocument; readonly DocumentTabs<EditorDocument> documents = new(); EditorDocument active;
    readonly Store store; readonly Action saved; readonly EditorSurface surface; readonly StackPanel properties = new(); readonly Dictionary<string, Button> toolButtons = []; readonly TextBlock status = new(); readonly ScrollViewer scroll = new(); readonly Button undo, redo; readonly ComboBox zoom = new(); bool keepToolActive; bool pickingColour; ColourTarget pickingColourTarget; readonly StackPanel toolRail = new(); ColumnDefinition toolbarColumn;
    void BuildArrowProperties(Mark m)
    {
        EndpointChoice("Start", true, ArrowDecorations.Start(m), v => ChangeStyle(x => x with { StartDecoration = v }, false));
        EndpointChoice("End", false, ArrowDecorations.End(m), v => ChangeStyle(x => x with { EndDecoration = v }, false));
        // Endpoint decoration size is limited to the 4–100 px range.
        Range("Endpoint size (px)", 4, 100, m.DecorationSize, v => ChangeStyle(x => x with { DecorationSize = v }, false));
    }
    void EndpointChoice(string label, bool start, string selectedStyle, Action<string> change)
    {
        var row = new Grid { Margin = new Thickness(4, 3, 4, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        row.Children.Add(new TextBlock { Text = label, Foreground = Ui.Ink, VerticalAlignment = VerticalAlignment.Center });
        // Each cap style is wrapped with the start flag, so the item template can bind the preview
        // to both Style and IsStart.
        var styles = ArrowCapGeometry.Styles.Select(s => new EndpointOption(s, start)).ToArray();
        var preview = new FrameworkElementFactory(typeof(EndpointPreview));
        preview.SetBinding(EndpointPreview.StyleNameProperty, new Binding(nameof(EndpointOption.Style)));
        preview.SetBinding(EndpointPreview.IsStartProperty, new Binding(nameof(EndpointOption.IsStart)));
        // selectedStyle must be one of ArrowCapGeometry.Styles, because First throws
        // InvalidOperationException when no item matches.
        var combo = new ComboBox { ItemsSource = styles, SelectedItem = styles.First(s => s.Style == selectedStyle), ItemTemplate = new DataTemplate { VisualTree = preview }, Padding = new Thickness(4), ToolTip = $"{label}: {selectedStyle}" };
        // The items show templated previews rather than text, so this path lets keyboard
        // type-ahead match style names.
        TextSearch.SetTextPath(combo, nameof(EndpointOption.Style));
        AutomationProperties.SetName(combo, label + " decoration");
        // The new item style is based on the application's ComboBoxItem style, so adding the name
        // and tooltip setters keeps the themed look.
        var itemStyle = new Style(typeof(ComboBoxItem), Application.Current.TryFindResource(typeof(ComboBoxItem)) as Style);
        itemStyle.Setters.Add(new Setter(AutomationProperties.NameProperty, new Binding(nameof(EndpointOption.Style))));
        itemStyle.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(EndpointOption.Style))));
        combo.ItemContainerStyle = itemStyle;
        // The handler is attached only after SelectedItem has been set, so building the row never
        // calls change with the current style.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is EndpointOption option) { combo.ToolTip = label + ": " + option.Style; AutomationProperties.SetHelpText(combo, option.Style); change(option.Style); } };
        Grid.SetColumn(combo, 1); row.Children.Add(combo); properties.Children.Add(row);
    }
    /// <summary>
    /// The property forwards to the active document, so each tab keeps its own arrange-tab state.
    /// </summary>
    bool arrangeTab { get => active.arrangeTab; set => active.arrangeTab = value; }

    void BuildArrange()
    {
        // A selected value of -1, or any index outside marks, shows a hint instead of the position
        // controls.
        if (selected < 0 || selected >= marks.Count) { properties.Children.Add(Ui.Caption("Select an annotation to position, resize or reorder it.")); return; }
        var m = marks[selected]; var bounds = m.Bounds;
        // The ranges are bounded by the image's pixel size, and width and height start at 1. The
        // null argument leaves the other axis unchanged.
        Range("X (px)", 0, image.PixelWidth, bounds.X, v => MoveSelectedTo(v, null));
        Range("Y (px)", 0, image.PixelHeight, bounds.Y, v => MoveSelectedTo(null, v));
        Range("Width (px)", 1, image.PixelWidth, bounds.Width, v => ResizeSelectedTo(v, null));
        Range("Height (px)", 1, image.PixelHeight, bounds.Height, v => ResizeSelectedTo(null, v));
        properties.Children.Add(new Border { Height = 1, Background = Ui.Line, Margin = new Thickness(0, 14, 0, 10) });
        // Ungroup is offered only when the selected mark belongs to a group.
        if (m.GroupId is not null) properties.Children.Add(Ui.Button("Ungroup", () => GroupAnnotations(false)));
        BuildSelectionCommands();
    }
    void ConfigureCelebrations(DockPanel footer)
    {
        // The notice is inserted at index 0 and docked to the top, so it sits above the rest of
        // the footer.
        DockPanel.SetDock(achievementNotice, Dock.Top); footer.Children.Insert(0, achievementNotice); achievementNotice.Foreground = Ui.AccentBrush;
        store.Usage.Changed += AnnounceAchievement;
        // The notice hides itself 10 seconds (the constructor's timer) after it was last shown.
        achievementTimer.Tick += (_, _) => { achievementNotice.Visibility = Visibility.Collapsed; achievementTimer.Stop(); };
        // Unsubscribing on close stops the store's Usage event from calling into a closed window.
        Closed += (_, _) => { store.Usage.Changed -= AnnounceAchievement; achievementTimer.Stop(); };
    }
    void CopyElements(bool cut = false)
    {
        // This local shadows the selected field. An empty selection copies nothing and leaves the
        // clipboard unchanged.
        var selected = SelectedMarks; if (selected.Length == 0) return;
        WindowsClipboard.SetData(ElementClipboard, JsonSerializer.Serialize(selected, ProjectFiles.Json));
        // Cut is a copy followed by deleting the same selection.
        if (cut) DeleteAnnotations(); else status.Text = "Copied editable annotations.";
    }
    void PasteClipboard()
    {
        CancelGesture();
        try
        {
            // The annotation format is checked before images, so when the clipboard holds both,
            // editable elements win.
            if (WindowsClipboard.ContainsData(ElementClipboard))
            {
                // Non-string data, or text over 33,554,432 characters, throws. The catch below
                // shows the error instead of loading anything.
                if (WindowsClipboard.GetData(ElementClipboard) is not string text || text.Length > 32 * 1024 * 1024)
                    throw new InvalidOperationException("Invalid annotation clipboard data.");
                // A JSON null becomes an empty array, so validation and copying run on zero marks.
                var loaded = JsonSerializer.Deserialize<Mark[]>(text, ProjectFiles.Json) ?? [];
                ProjectFiles.Validate(loaded);
                var copies = AnnotationCopies.Create(loaded, 0, 0);
                marks.AddRange(copies);
                SetAnnotationSelection(copies.Select(m => m.Id));
                // The tool switches to Select / move, so the pasted selection can be dragged
                // straight away.
                tool = "Select / move";
                UpdateToolSelection();
                Commit(); BuildProperties();
            }
            else if (WindowsClipboard.ContainsImage())
            {
                var pasted = WindowsClipboard.GetImage();
                // A pasted bitmap opens as a new document rather than being merged into the
                // current image.
                if (pasted is not null) OpenDocument(Images.Normalise(pasted), null, captureHistory, null);
            }
        }
        catch (Exception ex) { Ui.Error(ex); }
    }
    void CanvasMenu(Point? point = null)
    {
        CancelGesture(); surface.Focus();
        if (point is { } pointInImage)
        {
            // The search runs from the end of marks, so where bounds overlap, the latest entry in
            // the list is chosen.
            var index = marks.FindLastIndex(m => m.Bounds.Contains(pointInImage));
            // A multi-selection is kept when the click falls inside its combined bounds. Otherwise
            // the mark under the pointer is selected, or the selection is cleared.
            if (SelectedMarks.Length <= 1 || AnnotationBounds is not { } bounds || !bounds.Contains(pointInImage))
            {
                if (index >= 0) ClickAnnotation(marks[index], false); else selected = -1;
            }
        }
        BuildProperties(); Refresh();
        var menu = new ContextMenu { Background = Ui.Panel, Foreground = Ui.Ink, BorderBrush = Ui.Line, PlacementTarget = surface };
        var annotationCommands = SelectedMarks.Length > 0;
        // Pixel commands appear only when no annotation is selected, because this is the else
        // branch.
        var imageCommands = selectionMask is not null || area is not null;
        if (annotationCommands)
        {
            var elements = SelectedMarks;
            menu.AddItem("Edit annotation / properties", () => ShowPropertyPage(MenuDestination.Other));
            menu.AddItem("Cut elements", () => CopyElements(true), true, "Ctrl+X");
            menu.AddItem("Copy elements", () => CopyElements(), true, "Ctrl+C");
            menu.AddItem("Duplicate", DuplicateAnnotations, true, "Ctrl+D");
            menu.AddItem("Delete elements", DeleteAnnotations, true, "Delete");
            menu.AddItem("Group", () => GroupAnnotations(true), elements.Length >= 2, "Ctrl+G");
            menu.AddItem("Ungroup", () => GroupAnnotations(false), elements.Any(m => m.GroupId is not null), "Ctrl+Shift+G");
            menu.AddItem("Bring to front", () => OrderAnnotations(true), true);
            menu.AddItem("Send to back", () => OrderAnnotations(false), true);
            // Grouped marks count as one object. For example, three marks with two of them in one
            // group make 2 objects, which enables the align commands but not distribute (which
            // needs 3).
            var selectedObjects = elements.Select(m => m.GroupId ?? m.Id).Distinct().Count();
            foreach (var choice in new[] { "Align left", "Align centre", "Align right", "Align top", "Align middle", "Align bottom", "Distribute horizontally", "Distribute vertically" })
                menu.AddItem(choice, () => ArrangeAnnotations(choice), selectedObjects >= (choice.StartsWith("Distribute") ? 3 : 2));
        }
        else if (imageCommands)
        {
            menu.AddItem("Copy selection as image", Copy, true, "Ctrl+C"); menu.AddItem("Delete selected image pixels", EraseSelection, true, "Delete");
            // Crop is enabled only for a plain rectangle area with no freeform mask.
            menu.AddItem("Crop image to rectangle", CropArea, area is not null && selectionMask is null); menu.AddItem("Blur selected image pixels", () => PixelSelectionEffect(false));
            menu.AddItem("Redact selected image pixels", () => PixelSelectionEffect(true)); menu.AddItem("Clear image selection", ClearPixelSelection);
        }
        menu.AddItem("Paste elements / image", PasteClipboard, WindowsClipboard.ContainsData(ElementClipboard) || WindowsClipboard.ContainsImage(), "Ctrl+V");
        menu.Items.Add(new Separator()); menu.AddItem("Undo", Undo, history.CanUndo, "Ctrl+Z"); menu.AddItem("Redo", Redo, history.CanRedo, "Ctrl+Y");
        menu.AddItem("Select all annotations", SelectAllAnnotations, marks.Count > 0, "Ctrl+A"); menu.AddItem("Grab text… (English, local)", GrabText);
        menu.AddItem("Copy image", Copy); menu.AddItem("Save image…", Save, true, "Ctrl+S"); menu.AddItem("Fit", Fit, true, "Ctrl+0"); menu.AddItem("100% zoom", OneToOne);
        var backgroundMenu = new MenuItem { Header = "Canvas background" };
        foreach (var current in new[] { "Follow theme", "Light", "Dark" })
        {
            var item = new MenuItem { Header = current, IsCheckable = true, IsChecked = store.Settings.CanvasBackground == current };
            item.Click += (_, _) =>
            {
                // The click saves the setting, restyles this window and the home window, then
                // reopens the menu at the same point so the new check state is shown.
                store.Settings.CanvasBackground = current; store.Save(); ApplyAppearance(); BuildProperties(); Refresh();
                var owner = Application.Current.Windows.OfType<HomeWindow>().FirstOrDefault(); owner?.ApplyAppearance(); owner?.Refresh(); CanvasMenu(point);
            };
            backgroundMenu.Items.Add(item);
        }
        menu.Items.Add(backgroundMenu);
        menu.AddItem("Help for current tool", ShowTutorial, true, "F1");
        surface.ContextMenu = menu; menu.IsOpen = true;
    }
    void PixelSelectionEffect(bool redact)
    {
        var mask = CurrentMask(); if (mask is null) return;
        // The effect is applied to a copy of the pixels and then blended into the originals using
        // each mask byte as the weight.
        var pixels = Bytes(image); var source = (byte[])pixels.Clone();
        // Redaction fills the whole copy with opaque black (first three bytes 0, fourth 255). The
        // mask decides which pixels take it.
        if (redact) for (var i = 0; i < mask.Length; i++) { source[i * 4] = source[i * 4 + 1] = source[i * 4 + 2] = 0; source[i * 4 + 3] = 255; }
        else PixelBlur.Apply(source, image.PixelWidth, image.PixelHeight, PixelSelection.Bounds(mask, image.PixelWidth, image.PixelHeight), 12);
        // Each byte becomes (original × (255 − m) + effect × m) / 255. For example, original 200,
        // effect 0 and m = 128 give 25400 / 255 = 99. Pixels with a mask value of 0 are skipped.
        for (var p = 0; p < mask.Length; p++) if (mask[p] > 0) for (var b = 0; b < 4; b++)
                pixels[p * 4 + b] = (byte)((pixels[p * 4 + b] * (255 - mask[p]) + source[p * 4 + b] * mask[p]) / 255);
        // The blended image replaces the old one, and the area and selection are cleared before
        // committing.
        image = Bitmap(pixels); area = null; ClearPixelSelection(); Commit(); BuildProperties();
    }
    Expander HistoryStrip()
    {
        var recentScroll = new ScrollViewer { Content = recentStrip, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var expander = new Expander
        {
            Header = "Recent captures", Content = recentScroll, IsExpanded = true,
            Foreground = Ui.Ink, Margin = new Thickness(12, 0, 12, 3)
        };
        // Keeping the expander lets RefreshStrip update its header count.
        recentExpander = expander;
        // Expanding rebuilds the strip, so it shows the history's current entries.
        expander.Expanded += (_, _) => RefreshStrip();
        RefreshStrip();
        return expander;
    }
    /// <summary>
    /// A null captureHistory is replaced by a new HistoryStore. Opening an entry from that window
    /// goes through the home window's OpenEditor, and nothing opens if no HomeWindow exists.
    /// </summary>
    void OpenCaptureHistory() => new HistoryWindow(store, captureHistory ?? new HistoryStore(store), (id, doc) =>
        Application.Current.Windows.OfType<HomeWindow>().FirstOrDefault()?.OpenEditor(doc.Image, doc, id, true)).Show();
    void RefreshStrip()
    {
        recentStrip.Children.Clear();
        // A missing or disabled history adds no entries. Otherwise the first eight entries that
        // List returns are shown.
        if (captureHistory?.Enabled == true)
            foreach (var e in captureHistory.List().Take(8))
            {
                var item = new StackPanel();
                try
                {
                    using var stream = File.OpenRead(e.ThumbnailPath); var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    // OnLoad decodes the whole file before the using block closes the stream.
                    // DecodePixelWidth keeps the decoded thumbnail small, and Freeze makes the
                    // bitmap read-only.
                    bitmap.BeginInit(); bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bitmap.DecodePixelWidth = 140;
                    bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
                    item.Children.Add(new Image { Source = bitmap, Width = 150, Height = 76, Stretch = Stretch.Uniform });
                }
                // A locked or malformed capture still belongs in the visible timeline; its thumbnail is not.
                catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException or UnauthorizedAccessException) { item.Children.Add(Ui.Caption("Preview unavailable")); }
                item.Children.Add(Ui.Caption(e.Created.ToLocalTime().ToString("dd MMM · HH:mm")));
                // The id is copied into a local so each button's lambda keeps its own entry.
                var id = e.Id;
                var button = Ui.Button(e.Title, () =>
                {
                    // If ActivateHistory returns true, the click loads nothing more.
                    if (ActivateHistory(id)) return;
                    try { var doc = captureHistory.Load(id); OpenDocument(doc.Image, doc, captureHistory, id); }
                    catch (Exception ex) { Ui.Error(ex); RefreshStrip(); }
                });
                button.Content = item; button.Padding = new Thickness(6);
                // The entry whose id matches this document's historyId gets the accent border.
                if (id == historyId) button.BorderBrush = Ui.AccentBrush;
                recentStrip.Children.Add(button);
            }
        // The count is taken before the placeholder and the Open history button are added, so it
        // counts capture entries only.
        if (recentExpander is not null) recentExpander.Header = $"Recent captures ({recentStrip.Children.Count})";
        if (recentStrip.Children.Count == 0) recentStrip.Children.Add(Ui.Caption(captureHistory?.Enabled == true ? "No retained captures yet." : "Capture history is off. Enable it in Preferences to retain screenshots."));
        recentStrip.Children.Add(Ui.Button("Open history", OpenCaptureHistory));
    }
    /// <summary>
    /// The bounds are inclusive, so a point may sit exactly on the right or bottom edge.
    /// </summary>
    Point Clamp(Point p) => new(Math.Clamp(p.X, 0, image.PixelWidth), Math.Clamp(p.Y, 0, image.PixelHeight));
    int HandleAt(Rect r, Point p)
    {
        var points = Handles(r);
        // 8 / scale turns an 8 screen-pixel radius into image units; at scale 2 that is 4 image
        // pixels. The first matching handle wins, and -1 means none.
        for (var i = 0; i < points.Length; i++) if ((points[i] - p).Length <= 8 / scale) return i;
        return -1;
    }
    /// <summary>
    /// Handles run clockwise from top-left: corners at even indices, edge midpoints at odd indices.
    /// </summary>
    static Point[] Handles(Rect r) => [r.TopLeft, new((r.X + r.Width / 2), r.Top), r.TopRight, new(r.Right, r.Y + r.Height / 2), r.BottomRight, new((r.X + r.Width / 2), r.Bottom), r.BottomLeft, new(r.Left, r.Y + r.Height / 2)];
    Rect ResizeBounds(Rect r, Point p, int grip)
    {
        var (left, top, right, bottom) = (r.Left, r.Top, r.Right, r.Bottom);
        // Each grip moves the edges it touches. For example, grip 2 (top-right) moves top and
        // right. The min/max on the next line turns a drag past the opposite edge into a flipped
        // rectangle instead of a negative size.
        if (grip is 0 or 6 or 7) left = p.X; if (grip is 0 or 1 or 2) top = p.Y; if (grip is 2 or 3 or 4) right = p.X; if (grip is 4 or 5 or 6) bottom = p.Y;
        var constrained = new Rect(new Point(Math.Min(left, right), Math.Min(top, bottom)), new Point(Math.Max(left, right), Math.Max(top, bottom)));
        // A positive cropRatio snaps the crop rectangle to that ratio within the image after the
        // edges are normalised.
        if (tool == "Crop" && cropRatio > 0)
        {
            var px = SelectionMath.Constrain(Pixels(constrained), cropRatio, image.PixelWidth, image.PixelHeight);
            constrained = new Rect(px.X, px.Y, px.Width, px.Height);
        }
        return constrained;
    }
    Mark ResizeMark(Mark m, Rect r)
    {
        var old = m.Bounds;
        // An unchanged rectangle returns the same mark instance.
        if (r == old) return m;
        // Max(1, …) keeps zero-size bounds from dividing by zero.
        var sx = r.Width / Math.Max(1, old.Width); var sy = r.Height / Math.Max(1, old.Height);
        if (m.Tool is "Text" or "Callout") return m with { X = r.X, Y = r.Y, BoxWidth = Math.Max(20, r.Width), BoxHeight = Math.Max(20, r.Height) };
        // A step marker is centred in the rectangle and sized by its shorter side, at least 12.
        // For example, 40×30 at (10,10) gives centre (30,25) and size 30.
        if (m.Tool == "Step") return m with { X = r.X + r.Width / 2, Y = r.Y + r.Height / 2, Size = Math.Max(12, Math.Min(r.Width, r.Height)) };
        // Endpoints keep their direction: whichever end was leftmost or topmost stays there.
        // Points scale from the old top-left. For example, old left 10 and width 100, new left 0
        // and width 50, move point x 60 to 25.
        return m with
        {
            X = m.X <= m.X2 ? r.Left : r.Right, X2 = m.X <= m.X2 ? r.Right : r.Left,
            Y = m.Y <= m.Y2 ? r.Top : r.Bottom, Y2 = m.Y <= m.Y2 ? r.Bottom : r.Top,
            Points = m.Points.Select(p => new Point(r.Left + (p.X - old.Left) * sx, r.Top + (p.Y - old.Top) * sy)).ToArray()
        };
    }
    bool Hit(Mark m, Point p)
    {
        // Tolerance is at least 6 screen pixels, or half the stroke plus 3 screen pixels. At scale
        // 1 with width 20, that is max(6, 13) = 13.
        double tolerance = Math.Max(6 / scale, m.Width / 2 + 3 / scale);
        // A one-point pen stroke is tested as a dot. With no points, the range is empty and the
        // stroke is never hit.
        if (m.Tool == "Pen") return m.Points.Length == 1 ? (m.Points[0] - p).Length < tolerance : Enumerable.Range(1, Math.Max(0, m.Points.Length - 1)).Any(i => DistanceToSegment(p, m.Points[i - 1], m.Points[i]) <= tolerance);
        // A callout outside its fill still falls through to the inflated-bounds test at the end.
        if (m.Tool == "Callout" && CalloutRenderer.Geometry(m).FillContains(p)) return true;
        if (m.Tool is "Line" or "Arrow")
        {
            // The stroke width is clamped to 0.5–100 for shaft geometry. A hit is either near a
            // contiguous shaft or on an endpoint decoration.
            var shaft = ArrowCapGeometry.Shaft(m.X, m.Y, m.X2, m.Y2, ArrowDecorations.Start(m), ArrowDecorations.End(m), m.DecorationSize, Math.Clamp(m.Width, .5, 100));
            return (shaft.Contiguous && DistanceToSegment(p, new Point(shaft.Start.X, shaft.Start.Y), new Point(shaft.End.X, shaft.End.Y)) <= tolerance) || ArrowDecorations.Hit(m, p, tolerance);
        }
        // All other shapes hit within their bounds grown by 4 screen pixels on each side.
        var r = m.Bounds; r.Inflate(4 / scale, 4 / scale); return r.Contains(p);
    }
}
