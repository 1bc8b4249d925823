/*
 * Builds the editor window's layout and manages several open images as tabs within one window. The
 * constructor assembles a header, a footer and a five-column grid. The grid holds the tool rail,
 * the canvas viewer with its tab strip and zoom controls, and the property pane, and the
 * constructor then wires the mouse, keyboard and resize events. The per-document state is reached
 * through properties that forward to `active`, so replacing `active` changes what all editing code
 * reads and writes. SwitchDocument saves the outgoing document's zoom and scroll offsets, clears
 * gesture and brush state, then rebuilds the panels and restores the incoming document's view.
 */
namespace Jalralia;

using System;
using System.Collections.Generic;
using System.Linq;
using Jalralia.Core;
using Win = System.Windows;
using Media = System.Windows.Media;
using Controls = System.Windows.Controls;
using Threading = System.Windows.Threading;
using Input = System.Windows.Input;
using WpfImaging = System.Windows.Media.Imaging;

public sealed partial class EditorWindow : Win.Window {
    public EditorWindow(WpfImaging.BitmapSource image, Store store, System.Action saved, Snapshot? document = null, HistoryStore? captureHistory = null, string? historyId = null, string? displayName = null) {
        achievementNotice = new Controls.TextBlock { TextWrapping = Win.TextWrapping.Wrap, FontSize = 12, MaxHeight = 50, Visibility = Win.Visibility.Collapsed };
        achievementTimer = new Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        recentStrip = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal };
        this.store = store;
        this.saved = saved;
        // The setting is copied here once; the switch below updates both the field and the stored
        // setting and saves the store on every toggle.
        keepToolActive = store.Settings.KeepToolActive;
        // `active` must be set before anything reads the forwarding properties such as image,
        // marks or tool, which Target and BuildProperties do later in this constructor.
        active = documents.Open(new EditorDocument(image, store, document, captureHistory, historyId, displayName));
        Title = "Jalralia editor";
        // The window is capped by the work area, so on a 1280-pixel-wide work area the width
        // becomes 1250 rather than 1380.
        Width = Math.Min(1_380, Win.SystemParameters.WorkArea.Width - 30);
        Height = Math.Min(900, Win.SystemParameters.WorkArea.Height - 35);
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = Win.WindowStartupLocation.CenterScreen;
        Ui.Theme(this);
        surface = new EditorSurface(this);
        undo = CommandIcon("undo", "Undo — Ctrl+Z", Undo);
        redo = CommandIcon("redo", "Redo — Ctrl+Y", Redo);
        var shell = new Controls.DockPanel();
        var editorHeader = EditorHeader();
        Controls.DockPanel.SetDock(editorHeader, Controls.Dock.Top);
        shell.Children.Add(editorHeader);
        var footer = new Controls.DockPanel { Margin = new Win.Thickness(18, 7, 18, 7) };
        Controls.DockPanel.SetDock(footer, Controls.Dock.Bottom);
        var version = Ui.Caption($"Jalralia · {typeof(EditorWindow).Assembly.GetName().Version?.ToString(3)}");
        Controls.DockPanel.SetDock(version, Controls.Dock.Right);
        footer.Children.Add(version);
        status.VerticalAlignment = Win.VerticalAlignment.Center;
        footer.Children.Add(status);
        ConfigureCelebrations(footer);
        shell.Children.Add(footer);
        var grid = new Controls.Grid();
        // The five columns are the tool rail (180, limited to 155–250), a 5-pixel divider, the
        // star-sized canvas (at least 260), another divider, and the property pane (320, limited
        // to 245–440); AddDivider fills columns 1 and 3.
        grid.ColumnDefinitions.Add(new() { Width = new(180), MinWidth = 155, MaxWidth = 250 });
        grid.ColumnDefinitions.Add(new() { Width = new(5) });
        grid.ColumnDefinitions.Add(new() { MinWidth = 260 });
        grid.ColumnDefinitions.Add(new() { Width = new(5) });
        grid.ColumnDefinitions.Add(new() { Width = new(320), MinWidth = 245, MaxWidth = 440 });
        var toolPane = new Controls.DockPanel();
        var keep = Switch("Keep tool active", keepToolActive, v => {
            keepToolActive = v;
            store.Settings.KeepToolActive = v;
            store.Save();
        });
        keep.Margin = new(12, 10, 12, 14);
        Controls.DockPanel.SetDock(keep, Controls.Dock.Bottom);
        toolPane.Children.Add(keep);
        var tools = BuildToolRail();
        toolPane.Children.Add(new Controls.ScrollViewer { Content = tools, VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Controls.ScrollBarVisibility.Disabled });
        // The tool border gets no column setting, so it sits in column 0, and this reference lets
        // ApplyToolbarWidth resize that column.
        toolbarColumn = grid.ColumnDefinitions[0];
        grid.Children.Add(new Controls.Border { Background = Ui.Panel, BorderBrush = Ui.Line, BorderThickness = new(0, 1, 0, 1), Child = toolPane });
        ApplyToolbarWidth();

        scroll.Content = surface;
        scroll.Background = Ui.CanvasBrush;
        scroll.Padding = new(14);
        scroll.HorizontalScrollBarVisibility = Controls.ScrollBarVisibility.Auto;
        scroll.VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto;
        var viewer = new Controls.DockPanel();
        var tabStrip = DocumentTabStrip();
        Controls.DockPanel.SetDock(tabStrip, Controls.Dock.Top);
        viewer.Children.Add(tabStrip);
        var recent = HistoryStrip();
        Controls.DockPanel.SetDock(recent, Controls.Dock.Bottom);
        viewer.Children.Add(recent);
        var zoomPanel = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, HorizontalAlignment = Win.HorizontalAlignment.Right, Margin = new(8, 0, 12, 4) };
        Controls.DockPanel.SetDock(zoomPanel, Controls.Dock.Bottom);
        // Zooming out by 1/1.2 is the exact inverse of zooming in by 1.2, so one step each way
        // returns to the same scale.
        zoomPanel.Children.Add(Ui.Button("−", () => ZoomBy(1 / 1.2), "Zoom out — Ctrl+-"));
        // Index 0, "Fit", is treated specially: the resize handlers re-fit the image only while
        // this index is selected.
        zoom.ItemsSource = new[] { "Fit", "25%", "50%", "75%", "100%", "150%", "200%", "400%" };
        zoom.SelectedIndex = 0; zoom.Width = 85; zoom.Margin = new(3);
        // While SwitchDocument restores a document's saved index, switchingDocument suppresses
        // SetZoom so that restoring does not rescale before the new document's view is rebuilt.
        zoom.SelectionChanged += (_, _) => { if (!switchingDocument && zoom.SelectedIndex >= 0) SetZoom(); };
        zoomPanel.Children.Add(zoom);
        zoomPanel.Children.Add(Ui.Button("+", () => ZoomBy(1.2), "Zoom in — Ctrl++"));
        zoomPanel.Children.Add(Ui.Button("Fit", Fit, "Ctrl+0"));
        viewer.Children.Add(zoomPanel);
        // Added last, the scroll border takes whatever space the docked tab strip, history strip
        // and zoom row leave in the DockPanel.
        viewer.Children.Add(new Controls.Border { BorderBrush = Ui.Line, BorderThickness = new(1), Margin = new(14, 14, 14, 6), Child = scroll });
        Controls.Grid.SetColumn(viewer, 2);
        grid.Children.Add(viewer);
        properties.Margin = new(12, 14, 12, 12);
        var side = new Controls.DockPanel();
        var quickCommands = new Controls.WrapPanel { Margin = new(8) };
        Controls.DockPanel.SetDock(quickCommands, Controls.Dock.Bottom);
        quickCommands.Children.Add(Ui.Button("Resize image", ResizeImage));
        quickCommands.Children.Add(Ui.Button("Rotate ↻", Rotate));
        side.Children.Add(quickCommands);
        side.Children.Add(new Controls.ScrollViewer { Content = properties, VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Controls.ScrollBarVisibility.Disabled });
        var propertyPane = new Controls.Border { Background = Ui.Panel, BorderBrush = Ui.Line, BorderThickness = new(0, 1, 0, 1), Child = side };
        Controls.Grid.SetColumn(propertyPane, 4);
        grid.Children.Add(propertyPane);
        AddDivider(grid, 1); AddDivider(grid, 3);
        shell.Children.Add(grid);
        Content = shell;
        // Resizing the viewer re-runs the fit calculation, but only in Fit mode, so a fixed
        // percentage is left unchanged.
        scroll.SizeChanged += (_, _) => { if (zoom.SelectedIndex == 0) SetZoom(); };
        // The point is taken relative to the surface, so the menu works in image coordinates;
        // marking the event handled stops the right click from reaching the surface.
        scroll.PreviewMouseRightButtonDown += (_, e) => { CanvasMenu(e.GetPosition(surface)); e.Handled = true; };
        surface.MouseLeftButtonDown += PointerDown;
        surface.MouseMove += PointerMove;
        surface.MouseLeftButtonUp += PointerUp;
        // If capture is lost in the middle of a drag, for example when another window takes focus,
        // the gesture is cancelled instead of being left half done.
        surface.LostMouseCapture += (_, _) => { if (dragging) CancelGesture(); };
        PreviewKeyDown += Key;
        scroll.PreviewMouseWheel += (_, e) => {
            // The equality test means only Ctrl on its own zooms, and Ctrl+Shift+wheel does not;
            // the zoom is anchored at the mouse position, and handling the event stops the wheel
            // from also scrolling.
            if (Input.Keyboard.Modifiers == Input.ModifierKeys.Control) { ZoomBy(e.Delta > 0 ? 1.2 : 1 / 1.2, e.GetPosition(scroll)); e.Handled = true; }
        };
        Closing += ClosingEditor;
        // Fit depends on the viewer's actual size, which exists only after the first layout pass,
        // so the zoom is recomputed once the window has loaded.
        Loaded += (_, _) => { Refresh(); SetZoom(); };
        SizeChanged += (_, _) => { if (zoom.SelectedIndex == 0) SetZoom(); };
        BuildProperties(); UpdateToolSelection();
    }
    /// <summary>
    /// ToArray copies the active document's marks, so later edits to the list do not change a
    /// snapshot that has already been taken.
    /// </summary>
    public Snapshot Document => new(image, marks.ToArray());
    void BuildEffects(Mark m) {
        properties.Children.Add(new Controls.Border { Height = 1, Background = Ui.Line, Margin = new(0, 10, 0, 2) });
        // The checkbox triggers a rebuild, so turning the shadow on or off adds or removes the
        // controls under it.
        Check("Shadow", m.ShadowEnabled, v => ChangeStyle(x => x with { ShadowEnabled = v }, rebuild: true));
        if (m.ShadowEnabled) {
            var shadowGrid = new Controls.Primitives.UniformGrid { Rows = 3, Columns = 3, Width = 80, Height = 84, HorizontalAlignment = Win.HorizontalAlignment.Left, Margin = new(4) };
            var shadowNames = new[] { "Top left", "Top", "Top right", "Left", "Centre", "Right", "Bottom left", "Bottom", "Bottom right" };
            for (var i = 0; i < 9; i++) {
                // The button index maps to a grid offset: index 0 gives (-1,-1) for top left, 4
                // gives (0,0) for centre, and 5 gives (1,0) for right.
                int dx = i % 3 - 1, dy = i / 3 - 1;
                var b = Ui.Button("●", () => {
                    // Picking a direction keeps the current distance, with 1 px as the minimum: an
                    // offset of (-6, 3) gives d = 6, so Bottom right sets (6, 6), and Centre sets
                    // (0, 0).
                    double d = Math.Max(1, Math.Max(Math.Abs(Target.ShadowX), Math.Abs(Target.ShadowY)));
                    ChangeStyle(x => x with { ShadowX = dx * d, ShadowY = dy * d });
                }, shadowNames[i]);
                b.Padding = new(2); b.Margin = new(1);
                // A button is highlighted when its direction matches the signs of the mark's
                // current offset.
                Ui.Selected(b, Math.Sign(m.ShadowX) == dx && Math.Sign(m.ShadowY) == dy);
                shadowGrid.Children.Add(b);
            }
            properties.Children.Add(shadowGrid);
            // The grid's index is recorded so that the three Range rows appended after it can be
            // found and moved into one column beside it.
            var shadowSettingsIndex = properties.Children.Count - 1;
            // The slider shows the larger of the two offset components and keeps each component's
            // sign. When both are zero, Y takes a positive sign, so dragging from (0,0) to 5 gives
            // (0,5) and the shadow falls downward.
            Range("Distance (px)", 0, 100, Math.Max(Math.Abs(m.ShadowX), Math.Abs(m.ShadowY)), v => ChangeStyle(x => x with {
                ShadowX = Math.Sign(x.ShadowX) * v,
                ShadowY = (x.ShadowX == 0 && x.ShadowY == 0 ? 1 : Math.Sign(x.ShadowY)) * v
            }, false));
            Range("Softness (px)", 0, 100, m.ShadowSoftness, v => ChangeStyle(x => x with { ShadowSoftness = v }, false));
            Range("Opacity (%)", 0, 100, m.ShadowOpacity * 100, v => ChangeStyle(x => x with { ShadowOpacity = v / 100 }, false));
            var shadowSliders = new Controls.StackPanel();
            // Every row appended after the grid is moved into shadowSliders, and each row's value
            // column is narrowed to 68 so the sliders fit beside the 80-pixel grid.
            while (properties.Children.Count > shadowSettingsIndex + 1) {
                var child = properties.Children[shadowSettingsIndex + 1];
                properties.Children.RemoveAt(shadowSettingsIndex + 1);
                if (child is Controls.Grid row && row.ColumnDefinitions.Count > 1) row.ColumnDefinitions[1].Width = new(68);
                shadowSliders.Children.Add(child);
            }
            // The grid is taken out of the list so it can be docked to the left of the sliders
            // inside shadowControls.
            properties.Children.RemoveAt(shadowSettingsIndex);
            var shadowControls = new Controls.DockPanel();
            Controls.DockPanel.SetDock(shadowGrid, Controls.Dock.Left);
            shadowControls.Children.Add(shadowGrid);
            shadowControls.Children.Add(shadowSliders);
            properties.Children.Add(shadowControls);
            // The picker starts from the colour the mark had when the panel was built, and a null
            // result, meaning a cancel, leaves the style unchanged.
            properties.Children.Add(Ui.Button("Shadow colour…", () => { var c = ColourPicker.Pick(this, m.ShadowColour); if (c is not null) ChangeStyle(x => x with { ShadowColour = c }); }));
        }
        properties.Children.Add(new Controls.Border { Height = 1, Background = Ui.Line, Margin = new(0, 10, 0, 2) });
        Check("Glow", m.GlowEnabled, v => ChangeStyle(x => x with { GlowEnabled = v }, rebuild: true));
        if (m.GlowEnabled) {
            properties.Children.Add(Ui.Button("Glow colour…", () => { var c = ColourPicker.Pick(this, m.GlowColour); if (c is not null) ChangeStyle(x => x with { GlowColour = c }); }));
            Range("Thickness (px)", 0, 30, m.GlowWidth, v => ChangeStyle(x => x with { GlowWidth = v }, false));
            Range("Softness (px)", 0, 100, m.GlowSize, v => ChangeStyle(x => x with { GlowSize = v }, false));
            // Opacity is stored as a fraction from 0 to 1 but shown as a percentage, so the value
            // is multiplied by 100 for display and divided by 100 when it changes.
            Range("Opacity (%)", 0, 100, m.GlowOpacity * 100, v => ChangeStyle(x => x with { GlowOpacity = v / 100 }, false));
        }
    }
    Controls.ScrollViewer DocumentTabStrip() {
        return new Controls.ScrollViewer { Content = documentTabs, HorizontalScrollBarVisibility = Controls.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Disabled, Margin = new(14, 8, 14, 0) };
    }
    /// <summary>
    /// Each call opens a new tab, switches to it, and brings the window forward, restoring it first
    /// if it was minimized.
    /// </summary>
    public void OpenDocument(WpfImaging.BitmapSource bitmap, Snapshot? document = null, HistoryStore? captureHistory = null, string? historyId = null, string? displayName = null) {
        var next = documents.Open(new EditorDocument(bitmap, store, document, captureHistory, historyId, displayName));
        SwitchDocument(next);
        if (WindowState == Win.WindowState.Minimized) WindowState = Win.WindowState.Normal;
        Activate();
    }
    /// <summary>
    /// A false result tells the caller that no open tab holds this history entry, so nothing was
    /// switched.
    /// </summary>
    bool ActivateHistory(string id) {
        var existing = documents.Items.FirstOrDefault(d => d.historyId == id);
        if (existing is null) return false;
        SwitchDocument(existing);
        return true;
    }
    /// <summary>
    /// Cycle can return null, and in that case the current document stays active.
    /// </summary>
    void CycleDocument(int direction) { var next = documents.Cycle(direction); if (next is not null) SwitchDocument(next); }
    void SwitchDocument(EditorDocument next) {
        // Selecting the tab that is already active only reactivates it and redraws the tabs, so
        // its view state is not saved and restored for no reason.
        if (ReferenceEquals(active, next)) {
            documents.Activate(next); RefreshTabs();
            return;
        }
        // The gesture and colour picking are stopped before `active` changes, because otherwise
        // they would finish against the wrong document.
        CancelGesture();
        pickingColour = false;
        // The outgoing document keeps its zoom choice and scroll position, and these are restored
        // when the user returns to it.
        active.ZoomIndex = zoom.SelectedIndex;
        active.HorizontalOffset = scroll.HorizontalOffset;
        active.VerticalOffset = scroll.VerticalOffset;
        active = documents.Activate(next);
        switchingDocument = true;
        try { zoom.SelectedIndex = active.ZoomIndex; }
        finally { switchingDocument = false; }
        // The pointer, brush buffers and pen points belong to the window rather than to a
        // document, so they are cleared to keep one document's stroke from carrying into another.
        pointer = default;
        brushMask = null;
        brushSource = null;
        brushOriginal = null;
        penPoints.Clear();
        surface.Cursor = tool == "Select / move" ? Input.Cursors.Arrow : Input.Cursors.Cross;
        BuildProperties(); UpdateToolSelection(); Refresh(); RefreshStrip();
        // A document in Fit mode is re-fitted to the current viewer size; any other document is
        // redrawn at its own stored scale.
        if (zoom.SelectedIndex == 0) SetZoom(); else ApplyScale();
        // Layout is updated first so that the scroll extent matches the new scale; otherwise the
        // saved offsets would be clamped to the previous document's extent.
        scroll.UpdateLayout();
        scroll.ScrollToHorizontalOffset(active.HorizontalOffset);
        scroll.ScrollToVerticalOffset(active.VerticalOffset);
    }
    void CloseDocument(EditorDocument document) {
        // The document is switched to first, so the close confirmation refers to the image on
        // screen; if the close is refused, only the tabs are redrawn.
        SwitchDocument(document);
        if (!documents.Close(document, _ => ConfirmDocumentClose())) { RefreshTabs(); return; }
        var nextDocument = documents.Active;
        if (nextDocument is not null) SwitchDocument(nextDocument);
        else Close();
    }
    void RefreshTabs() {
        documentTabs.Children.Clear();
        foreach (var document in documents.Items) {
            var item = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal };
            // A trailing dot on the tab marks a document with unsaved changes.
            var tab = Ui.Button(document.documentName + (document.dirty ? " •" : ""), () => SwitchDocument(document));
            tab.MaxWidth = 230;
            tab.ToolTip = document.documentName + (document.dirty ? " — unsaved changes" : " — saved");
            // The automation name reuses the tooltip, so screen readers announce both the document
            // name and whether it is saved.
            Win.Automation.AutomationProperties.SetName(tab, tab.ToolTip.ToString()!);
            Ui.Selected(tab, document == active);
            var close = Ui.Button("×", () => CloseDocument(document), $"Close {document.documentName} — Ctrl+W");
            Win.Automation.AutomationProperties.SetName(close, $"Close {document.documentName}");
            close.Padding = new(7, 3, 7, 3);
            item.Children.Add(tab); item.Children.Add(close);
            documentTabs.Children.Add(item);
        }
    }
    /// <summary>
    /// Each of these properties reads and writes the active document, which lets the editing code
    /// elsewhere work on whichever tab is selected.
    /// </summary>
    HistoryStore? captureHistory { get => active.captureHistory; set => active.captureHistory = value; }
    string? historyId { get => active.historyId; set => active.historyId = value; }
    History<Snapshot> history { get => active.history; set => active.history = value; }
    WpfImaging.BitmapSource image { get => active.image; set => active.image = value; }
    List<Mark> marks { get => active.marks; set => active.marks = value; }
    Mark style { get => active.style; set => active.style = value; }
    StepSession steps { get => active.steps; set => active.steps = value; }
    Mark calloutStyle { get => active.calloutStyle; set => active.calloutStyle = value; }
    WpfImaging.BitmapSource? renderCache { get => active.renderCache; set => active.renderCache = value; }
    string tool { get => active.tool; set => active.tool = value; }
    bool dirty { get => active.dirty; set => active.dirty = value; }
    double scale { get => active.scale; set => active.scale = value; }
    Win.Rect? area { get => active.area; set => active.area = value; }
    double cropRatio { get => active.cropRatio; set => active.cropRatio = value; }

    bool thirds { get => active.thirds; set => active.thirds = value; }
    /// <summary>
    /// A string that cannot be parsed falls back to red instead of throwing.
    /// </summary>
    static Media.Color Parse(string hex) { try { return (Media.Color)Media.ColorConverter.ConvertFromString(hex); } catch { return Media.Colors.Red; } }
    /// <summary>
    /// The alpha channel is dropped, so a half-transparent pure red becomes "#FF0000".
    /// </summary>
    static string Hex(Media.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    /// <summary>
    /// The checks run in this order: a selected mark with a valid index, then the step style, then
    /// the callout style, and otherwise a copy of the default style tagged with the current tool.
    /// </summary>
    Mark Target => selected >= 0 && selected < marks.Count ? marks[selected] : tool == "Step" ? steps.Style : tool == "Callout" ? calloutStyle : style with { Tool = tool };
    void SelectTool(string name) {
        CancelGesture();
        // The pixel selection survives only a switch to Smart select or Eraser, and the area
        // survives only a switch to Eraser; any other tool also clears the mark selection and
        // colour picking.
        if (name != "Smart select" && name != "Eraser") ClearPixelSelection();
        if (name != "Eraser") area = null;
        tool = name; selected = -1; pickingColour = false;
        surface.Cursor = name == "Select / move" ? Input.Cursors.Arrow : Input.Cursors.Cross;
        BuildProperties(); UpdateToolSelection(); Refresh();
    }
}
