/*
 * Turns mouse gestures on the editing surface into changes to the annotation list, the pixel
 * selection area and the crop area, and draws the canvas with overlays for what is in progress.
 * PointerDown reads the active tool and sets per-gesture fields (down, handle, pending,
 * movingOriginal, movingAnnotations, annotationMarquee, originalArea). PointerMove updates the
 * preview from those fields, and PointerUp records the result through Commit. CancelGesture puts
 * back the state saved when the gesture began. Draw paints the flattened image, the mark being
 * drawn, the crop dimming, the selection outlines and the size label, each scaled by 1/scale so it
 * keeps the same size on screen.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Jalralia.Core;
namespace Jalralia;

public sealed partial class EditorWindow : Window
{
    void PointerDown(object sender, MouseButtonEventArgs e)
    {
        // Area and crop corners are rounded to whole pixels so the selection always lines up with
        // the bitmap grid.
        surface.Focus(); down = Clamp(e.GetPosition(surface));
        if (tool is "Area select" or "Crop") down = new Point(Math.Round(down.X), Math.Round(down.Y));
        // A pixel-tool gesture takes the press first, so none of the annotation handling below
        // runs for it.
        if (PixelDown(down)) { e.Handled = true; return; }
        if (pickingColour)
        {
            var source = new FormatConvertedBitmap(Flatten(), PixelFormats.Bgra32, null, 0);
            // The point is clamped to the last row and column, so a press on the far edge still
            // reads a real pixel. Bgra32 stores bytes as B, G, R, A, so for bytes
            // {0x10,0x20,0x30,0xFF} the next line gives "#302010", with alpha dropped.
            var pixel = new byte[4]; source.CopyPixels(new Int32Rect(Math.Clamp((int)down.X, 0, image.PixelWidth - 1), Math.Clamp((int)down.Y, 0, image.PixelHeight - 1), 1, 1), pixel, 4, 0);
            var picked = $"#{pixel[2]:X2}{pixel[1]:X2}{pixel[0]:X2}";
            pickingColour = false; surface.Cursor = tool == "Select / move" ? Cursors.Arrow : Cursors.Cross;
            ApplyColour(picked, pickingColourTarget); Refresh(); return;
        }
        // Clears every gesture field so nothing carries over from the last drag. originalArea
        // keeps the area as it was, for moves, resizes and cancel.
        handle = -1; moveArea = false; originalArea = area; movingOriginal = null; movingAnnotations = null; annotationMarquee = null; marqueeOriginal = null; erased = false;
        if (tool is "Area select" or "Crop")
        {
            // A handle hit wins over a move. Moving needs a press inside the area but not on a
            // handle, and any other press starts a new zero-size area at the pointer.
            if (area is { } bounds) { handle = HandleAt(bounds, down); moveArea = handle < 0 && bounds.Contains(down); }
            if (handle < 0 && !moveArea) area = new Rect(down, down);
        }
        else if (tool == "Eraser") EraseAt(down);
        else if (tool == "Callout")
        {
            selected = -1;
            // X2/Y2 is the callout's tail point: 45 left of the press and BoxHeight+40 below it,
            // clamped to the image. For example, a press at (30,500) with BoxHeight 130 on a
            // 600-high image gives a tail at (0,600).
            pending = calloutStyle with
            {
                Id = Guid.NewGuid(), Tool = tool, X = down.X, Y = down.Y,
                X2 = Math.Max(0, down.X - 45), Y2 = Math.Min(image.PixelHeight, down.Y + calloutStyle.BoxHeight + 40),
                Text = "", Rtf = ""
            };
        }
        else if (tool == "Text")
        {
            // BoxWidth is held between 100 and 350. A press at x=200 on a 1000-wide image gives
            // min(350, 800) = 350.
            var draft = style with
                {
                    Id = Guid.NewGuid(), Tool = tool, X = down.X, Y = down.Y,
                    X2 = Math.Min(image.PixelWidth, down.X + 70), Y2 = Math.Min(image.PixelHeight, down.Y + 180), Text = "",
                    TextBorder = tool == "Callout", Fill = tool == "Callout" ? "#FFFFFF" : style.Fill,
                    FillOpacity = tool == "Callout" ? 1 : style.FillOpacity,
                    BoxWidth = Math.Min(350, Math.Max(100, image.PixelWidth - down.X)), BoxHeight = 130
                };
            // Text is created through a modal editor as soon as the button goes down, with no
            // drag. If the editor returns null, nothing is added.
            if (RichTextEditor.Edit(this, draft) is { } text) { marks.Add(text); selected = marks.Count - 1; Commit(); FinishCreation(); }
            return;
        }
        else if (tool == "Step") { marks.Add(steps.Create(down.X, down.Y)); selected = marks.Count - 1; Commit(); FinishCreation(); return; }
        else if (tool == "Select / move")
        {
            bool addSelection = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // Handles are checked only on the single selected mark and only when Shift is not
            // held, since a Shift-click toggles the selection instead.
            if (!addSelection && selected is >= 0 and var selectedIndex && selectedIndex < marks.Count)
            {
                handle = HandleAt(marks[selectedIndex].Bounds, down);
                // Handle 8 means the callout's tail point. It counts as hit within 9 screen
                // pixels, which is 9/scale in image units.
                if (marks[selectedIndex].Tool == "Callout" && (new Point(marks[selectedIndex].X2, marks[selectedIndex].Y2) - down).Length <= 9 / scale) handle = 8;
            }
            // On a handle, the target stays the current selection. Otherwise it is the last mark
            // in the list that the point hits.
            var hitIndex = handle >= 0 ? selected : marks.FindLastIndex(mark => Hit(mark, down));
            if (hitIndex >= 0)
            {
                if (handle < 0) ClickAnnotation(marks[hitIndex], addSelection);
                // A Shift-click changes only the selection and returns before dragging is set, so
                // no move follows.
                if (addSelection) { BuildProperties(); Refresh(); e.Handled = true; return; }
                // "or" combines the patterns, so this reads a && b && Tool is ("Text" or "Callout").
                if (e.ClickCount == 2 && selected >= 0 && marks[selected].Tool is "Text" or "Callout") { EditSelectedText(); return; }
                if (e.ClickCount == 2 && selected >= 0 && marks[selected].Tool == "Step") { EditStepValue(); return; }
                // A handle drag resizes one mark from a saved copy. A body drag saves every
                // selected mark, so the group moves together from its starting positions.
                if (handle >= 0) movingOriginal = marks[selected];
                else movingAnnotations = SelectedMarks;
            }
            else { marqueeOriginal = [.. selectedIds]; marqueeAdd = addSelection; if (!addSelection) selected = -1; annotationMarquee = new Rect(down, down); }
        }
        else
        {
            selected = -1;
            // Shapes start with zero size at the press point and grow as the pointer moves.
            pending = style with { Id = Guid.NewGuid(), Tool = tool, X = down.X, Y = down.Y, X2 = down.X, Y2 = down.Y };
            penPoints.Clear();
            if (tool == "Pen") penPoints.Add(down);
        }
        // Mouse capture keeps moves and the release coming to the surface even when the pointer
        // leaves it.
        dragging = true; surface.CaptureMouse(); BuildProperties(); Refresh(); e.Handled = true;
    }

    void PointerMove(object sender, MouseEventArgs e)
    {
        // pointer keeps the clamped position before rounding, for use elsewhere.
        var p = Clamp(e.GetPosition(surface)); pointer = p;
        if (tool is "Area select" or "Crop") p = new Point(Math.Round(p.X), Math.Round(p.Y));
        if (pixelGesture) { PaintPixels(p); return; }
        if (!dragging)
        {
            // With no drag under way, hovering only changes the cursor over the handles of the
            // area or of the selected mark.
            var existingArea = tool is "Area select" or "Crop" ? area : selected < 0 || selected >= marks.Count ? null : marks[selected].Bounds;
            var existingHandle = existingArea is { } existingBounds ? HandleAt(existingBounds, p) : -1;
            // Even handle numbers get the diagonal cursor, 1 and 5 the vertical one, and the rest
            // the horizontal one.
            surface.Cursor = pickingColour ? Cursors.Cross : existingHandle < 0 ? tool == "Select / move" ? Cursors.Arrow : Cursors.Cross :
                existingHandle % 2 == 0 ? Cursors.SizeNWSE : existingHandle is 1 or 5 ? Cursors.SizeNS : Cursors.SizeWE;
            surface.InvalidateVisual(); return;
        }
        if (tool == "Eraser") { EraseAt(p); return; }
        if (tool is "Area select" or "Crop")
        {
            // Moves and resizes always start from originalArea with the full offset from the
            // press, not step by step, so small rounding errors do not add up over many moves.
            if (originalArea is { } original && (moveArea || handle >= 0)) area = moveArea
                ? SelectionMath.ClampMove(Pixels(original), (int)(p.X - down.X), (int)(p.Y - down.Y), image.PixelWidth, image.PixelHeight) is var moved
                    ? new Rect(moved.X, moved.Y, moved.Width, moved.Height) : new Rect()
                : ResizeBounds(original, p, handle);
            else
            {
                // A crop with a set ratio keeps that aspect inside the image. Otherwise the two
                // corners are only kept in bounds.
                var fitted = tool == "Crop" && cropRatio > 0
                    ? SelectionMath.FitRatio(down.X, down.Y, p.X, p.Y, cropRatio, image.PixelWidth, image.PixelHeight) : Jalralia.Core.Geometry.Selection(down.X, down.Y, p.X, p.Y, image.PixelWidth, image.PixelHeight);
                area = new Rect(fitted.X, fitted.Y, fitted.Width, fitted.Height);
            }
        }
        else if (annotationMarquee is not null)
        {
            annotationMarquee = new Rect(down, p);
            // A drag of 3 screen pixels or less selects nothing, so a plain click on empty space
            // clears the selection.
            var marquee = annotationMarquee.Value; var ids = (p - down).Length <= 3 / scale ? [] : AnnotationSelection.Marquee(marks.Select(mark => SelectionBox(mark, true)), marquee.X, marquee.Y, marquee.Width, marquee.Height);
            if (marqueeAdd && marqueeOriginal is not null) ids.UnionWith(marqueeOriginal);
            SetAnnotationSelection(ids);
        }
        else if (movingAnnotations is not null) MoveAnnotations(movingAnnotations, p.X - down.X, p.Y - down.Y);
        else if (movingOriginal is not null && selected >= 0)
        {
            // Handle 8 moves only the callout tail and leaves the box in place.
            if (handle == 8) marks[selected] = movingOriginal with { X2 = p.X, Y2 = p.Y };
            else if (handle >= 0) marks[selected] = ResizeMark(movingOriginal, ResizeBounds(movingOriginal.Bounds, p, handle));
            else
            {
                var bounds = movingOriginal.Bounds;
                // The bounds keep the mark's edges inside the image. Math.Max keeps the upper
                // bound at or above the lower one when the mark is wider than the image, because
                // Math.Clamp throws if min > max.
                var dx = Math.Clamp(p.X - down.X, -bounds.Left, Math.Max(-bounds.Left, image.PixelWidth - bounds.Right));
                var dy = Math.Clamp(p.Y - down.Y, -bounds.Top, Math.Max(-bounds.Top, image.PixelHeight - bounds.Bottom));
                marks[selected] = movingOriginal.Move(dx, dy);
            }
            // The cached flattened image no longer matches the marks, so it is dropped.
            renderCache = null;
        }
        else if (pending is not null)
        {
            // The callout box reshapes only after a drag longer than 5 units, with a minimum of
            // 60×40. The tail is worked out again from the new box.
            if (tool == "Callout") { var rect = new Rect(down, p); if ((p - down).Length > 5) { pending = pending with { X = rect.X, Y = rect.Y, BoxWidth = Math.Max(60, rect.Width), BoxHeight = Math.Max(40, rect.Height), X2 = Math.Max(0, rect.Left - 45), Y2 = Math.Min(image.PixelHeight, rect.Bottom + 40) }; } }
            else if (tool == "Pen") { if (penPoints.Count == 0 || (p - penPoints[^1]).Length >= 1 / scale) penPoints.Add(p); pending = pending with { Points = [.. penPoints], X2 = p.X, Y2 = p.Y }; }
            else
            {
                // Shift makes a square or circle. The side is the longer drag axis, limited by the
                // room to the image edge in the drag direction. For example, down (100,100), p
                // (160,130) on a 200×150 image gives span min(60, min(100,50)) = 50 and p =
                // (150,150).
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && tool is "Rectangle" or "Ellipse")
                {
                    var span = Math.Min(Math.Max(Math.Abs(p.X - down.X), Math.Abs(p.Y - down.Y)), Math.Min(p.X >= down.X ? image.PixelWidth - down.X : down.X, p.Y >= down.Y ? image.PixelHeight - down.Y : down.Y));
                    p = new Point(down.X + Math.Sign(p.X - down.X) * span, down.Y + Math.Sign(p.Y - down.Y) * span);
                }
                else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && tool is "Line" or "Arrow") { var v = p - down; var a = Math.Round(Math.Atan2(v.Y, v.X) / (Math.PI / 4)) * Math.PI / 4; p = Clamp(down + new Vector(Math.Cos(a), Math.Sin(a)) * v.Length); }
                pending = pending with { X2 = p.X, Y2 = p.Y };
            }
        }
        Refresh();
    }

    void PointerUp(object sender, MouseButtonEventArgs e)
    {
        if (pixelGesture) { PaintPixels(Clamp(e.GetPosition(surface))); EndPixels(false); return; }
        // PointerMove runs once more so the release position is applied before the gesture ends.
        if (!dragging) return; PointerMove(sender, e); dragging = false; surface.ReleaseMouseCapture();
        if (tool is "Area select" or "Crop")
        {
            // An area less than one pixel wide or tall is dropped, so a plain click clears the
            // selection.
            if (area is { Width: < 1 } or { Height: < 1 }) area = null;
            originalArea = null; moveArea = false; handle = -1; BuildProperties(); Refresh(); return;
        }
        // One eraser drag can remove several marks but records a single history step.
        if (tool == "Eraser") { if (erased) Commit(); erased = false; BuildProperties(); return; }
        if (annotationMarquee is not null) { annotationMarquee = null; marqueeOriginal = null; BuildProperties(); Refresh(); return; }
        if (movingAnnotations is not null)
        {
            var original = movingAnnotations; movingAnnotations = null;
            // Mark lists are compared item by item. A drag that ends where it started adds no
            // history entry.
            if (!original.SequenceEqual(SelectedMarks)) Commit();
            BuildProperties(); return;
        }
        if (movingOriginal is not null)
        {
            var changed = selected >= 0 && marks[selected] != movingOriginal; movingOriginal = null;
            if (changed) Commit(); BuildProperties(); return;
        }
        // pending is cleared before the dialogs below, so a drawn callout is either added or
        // dropped, never left half made.
        var created = pending; pending = null; if (created is null) return;
        if (created.Tool == "Callout" && CalloutEditor.Edit(this, created) is { } edited) created = edited;
        else if (created.Tool == "Callout") { Refresh(); return; }
        if (created.Tool == "Pen") created = created with { Points = [.. penPoints] };
        // Marks smaller than 2×2 are dropped as accidental clicks. Pen strokes are never dropped
        // by this test.
        if (created.Bounds.Width < 2 && (created.Bounds.Height < 2 && created.Tool != "Pen")) { Refresh(); return; }
        marks.Add(created); selected = marks.Count - 1; Commit(); FinishCreation();
    }

                /// <summary>
                /// Unless the user chose to keep the tool active, the editor goes back to
                /// select/move after each new mark.
                /// </summary>
                void FinishCreation()
                {
                    if (!keepToolActive) { tool = "Select / move"; UpdateToolSelection(); surface.Cursor = Cursors.Arrow; }
                    BuildProperties(); Refresh();
                }

    void CancelGesture()
    {
        if (pixelGesture) { EndPixels(true); return; }
        var cancelled = dragging;
        // The eraser commits only on release, so the last committed history state is exactly the
        // marks from before this drag.
        if (dragging && tool == "Eraser" && erased) { marks = [.. history.Current.Marks]; renderCache = null; }
        dragging = false; pending = null;
        // Moved marks are put back by Id, so their places in the list stay the same.
        if (movingAnnotations is not null) { var originals = movingAnnotations.ToDictionary(mark => mark.Id); for (var i = 0; i < marks.Count; i++) if (originals.TryGetValue(marks[i].Id, out var mark)) marks[i] = mark; renderCache = null; }
        if (annotationMarquee is not null && marqueeOriginal is not null) SetAnnotationSelection(marqueeOriginal);
        movingAnnotations = null; annotationMarquee = null; marqueeOriginal = null;
        if (movingOriginal is not null && selected >= 0 && selected < marks.Count) { marks[selected] = movingOriginal; renderCache = null; }
        // Only a drag that was really under way restores the saved area.
        if (cancelled && tool is "Area select" or "Crop") area = originalArea;
        originalArea = null; movingOriginal = null; handle = -1; moveArea = false; erased = false;
        surface.ReleaseMouseCapture(); surface.InvalidateVisual();
    }
    void EraseAt(Point p)
    {
        // Each call removes at most one mark, the last one in the list that the point hits. A drag
        // across several marks removes them one move at a time.
        var i = marks.FindLastIndex(m => Hit(m, p));
        if (i >= 0) { marks.RemoveAt(i); selected = -1; renderCache = null; erased = true; Refresh(); }
    }
    void EditSelectedText()
    {
        if (selected < 0 || selected >= marks.Count) return;
        // Callouts and text marks each open their own editor. A null result means the edit was
        // cancelled and nothing changes.
        Mark? edited = marks[selected].Tool == "Callout" ? CalloutEditor.Edit(this, marks[selected]) : RichTextEditor.Edit(this, marks[selected]);
        if (edited is not null) { marks[selected] = edited; Commit(); BuildProperties(); }
    }
    void EditStepValue()
    {
        if (selected < 0 || selected >= marks.Count) return;
        var value = Ui.Ask(this, "Step value", "Number or short label", marks[selected].Text);
        // Blank input is ignored, and longer text is cut to 8 characters, so "Step twelve" becomes
        // "Step twe".
        if (!string.IsNullOrWhiteSpace(value)) { marks[selected] = marks[selected] with { Text = value.Length > 8 ? value[..8] : value }; Commit(); BuildProperties(); }
    }
    void AddAreaEffect(string kind)
    {
        // An effect needs an area at least 1×1. The area is cleared once the effect mark covers
        // it.
        if (area is not { } a || a.Width < 1 || a.Height < 1) return;
        marks.Add(style with { Id = Guid.NewGuid(), Tool = kind, X = a.Left, Y = a.Top, X2 = a.Right, Y2 = a.Bottom });
        selected = marks.Count - 1; area = null; Commit(); FinishCreation();
    }
    void Draw(DrawingContext dc)
    {
        // The clip keeps previews and overlays from being drawn past the image edges.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, image.PixelWidth, image.PixelHeight)));
        dc.DrawRectangle(TransparencyGrid(), null, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
        // A blur cannot be drawn as a plain shape, so while one is being dragged the whole
        // snapshot, including it, is rendered to show the live result.
        var bg = pending?.Tool == "Blur" && pending.Bounds is { Width: > 0, Height: > 0 } ? AnnotationRenderer.Render(new Snapshot(image, [.. marks, pending])) : Flatten();
        dc.DrawImage(bg, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
        if (pending is not null)
        {
            // The blur preview is already in the background image, so only its outline is drawn
            // here.
            if (pending.Tool == "Blur") dc.DrawRectangle(null, new Pen(Ui.AccentBrush, 1 / scale), pending.Bounds);
            else AnnotationRenderer.DrawMark(dc, pending);
        }
        if (tool == "Crop" && area is { } b)
        {
            // Four bands (above, below, left and right of the crop) darken everything outside it
            // without covering the crop itself.
            var dim = new SolidColorBrush(Color.FromArgb(130, 0, 0, 0));
            dc.DrawRectangle(dim, null, new Rect(0, 0, image.PixelWidth, Math.Max(0, b.Top)));
            dc.DrawRectangle(dim, null, new Rect(0, b.Bottom, image.PixelWidth, Math.Max(0, image.PixelHeight - b.Bottom)));
            dc.DrawRectangle(dim, null, new Rect(0, b.Top, Math.Max(0, b.Left), b.Height));
            dc.DrawRectangle(dim, null, new Rect(b.Right, b.Top, Math.Max(0, image.PixelWidth - b.Right), b.Height));
            if (thirds)
            {
                var line = new Pen(Brushes.White, 0.6 / scale);
                for (var i = 1; i <= 2; i++)
                {
                    // The rule-of-thirds guides sit at 1/3 and 2/3 of the crop's width and height.
                    dc.DrawLine(line, new Point(b.X + b.Width * i / 3, b.Top), new Point(b.X + b.Width * i / 3, b.Bottom));
                    dc.DrawLine(line, new Point(b.Left, b.Y + b.Height * i / 3), new Point(b.Right, b.Y + b.Height * i / 3));
                }
            }
        }
        if (selectedIds.Count > 1) foreach (var item in SelectedMarks)
                dc.DrawRectangle(null, new Pen(Ui.AccentBrush, .8 / scale) { DashStyle = DashStyles.Dot }, item.Bounds);
        if (annotationMarquee is { } marquee) { dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 0, 191, 168)), new Pen(Ui.AccentBrush, 1 / scale), marquee); }
        // The pixel area takes priority over the bounds of the selected annotations. Handles
        // appear only for the area or for a single selected mark.
        if ((area ?? AnnotationBounds) is { } rect)
        {
            dc.DrawRectangle(null, new Pen(Ui.AccentBrush, 1.2 / scale) { DashStyle = DashStyles.Dash }, rect);
            if (area is not null || selectedIds.Count == 1)
                foreach (var h in Handles(rect))
                    dc.DrawRectangle(Ui.Panel, new Pen(Ui.AccentBrush, 1 / scale), new Rect(h.X - 4 / scale, h.Y - 4 / scale, 8 / scale, 8 / scale));
            var text = new FormattedText($"{rect.Width:0} × {rect.Height:0}px", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11 / scale, Ui.Ink, 1);
            // The label is clamped so it stays inside the image. Math.Max(0, …) keeps the clamp
            // range valid on images smaller than the label.
            var x = Math.Clamp(rect.Left, 0, Math.Max(0, image.PixelWidth - text.Width - 10 / scale));
            var y = Math.Clamp(rect.Bottom + 7 / scale, 0, Math.Max(0, image.PixelHeight - text.Height));
            dc.DrawRectangle(Ui.Panel, null, new Rect(x - 3 / scale, y - 2 / scale, text.Width + 6 / scale, text.Height + 4 / scale));
            dc.DrawText(text, new Point(x, y));
        }
        if (selected >= 0 && selected < marks.Count && marks[selected].Tool == "Callout")
        {
            var m = marks[selected];
            // A dot marks the selected callout's tail point, which handle 8 drags.
            dc.DrawEllipse(Ui.Panel, new Pen(Ui.AccentBrush, 1 / scale), new Point(m.X2, m.Y2), 5 / scale, 5 / scale);
        }
        DrawPixels(dc);
        dc.Pop();
    }
    /// <summary>
    /// The name is stored on the active document, not on the window.
    /// </summary>
    string documentName { get => active.documentName; set => active.documentName = value; }

    /// <summary>
    /// Builds a labelled on/off switch. The toggle is docked right so the label fills the rest of
    /// the row.
    /// </summary>
    static FrameworkElement Switch(string label, bool value, Action<bool> change)
    {
        var p = new DockPanel { Margin = new Thickness(4, 9, 4, 9) };
        var toggle = new System.Windows.Controls.Primitives.ToggleButton { IsChecked = value, Width = 36, Height = 21, ToolTip = label };
        System.Windows.Automation.AutomationProperties.SetName(toggle, label);
        // The template turns the toggle into a rounded track with a knob. Checking it moves the
        // knob right and colours the track with the accent resource, and keyboard focus adds a
        // border.
        toggle.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ToggleButton}'><Border x:Name='Track' Background='{DynamicResource Line}' CornerRadius='11'><Ellipse x:Name='Knob' Width='15' Height='15' Margin='3' HorizontalAlignment='Left' Fill='{DynamicResource Ink}'/></Border><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Track' Property='Background' Value='{DynamicResource Accent}'/><Setter TargetName='Knob' Property='HorizontalAlignment' Value='Right'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Track' Property='BorderBrush' Value='{DynamicResource Ink}'/><Setter TargetName='Track' Property='BorderThickness' Value='1'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        // The callback gets the state after the click, with a null IsChecked counted as off.
        toggle.Click += (_, _) => change(toggle.IsChecked == true);
        DockPanel.SetDock(toggle, Dock.Right); p.Children.Add(toggle);
        p.Children.Add(new TextBlock { Text = label, Foreground = Ui.Ink, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }
    /// <summary>
    /// Builds an icon-only button. The name is used as its tooltip and automation name, since the
    /// button shows no text.
    /// </summary>
    static Button CommandIcon(string icon, string name, Action action)
    {
        var b = Ui.Button(name, action, name);
        b.Content = Ui.Icon(icon, Ui.Ink); b.Width = 36; b.Height = 34; b.Padding = new Thickness(7);
        System.Windows.Automation.AutomationProperties.SetName(b, name);
        return b;
    }
}
