/*
 * Builds the editor's side property panel and draws the pixel-level overlays on the canvas.
 * DrawPixels paints, in image coordinates, a tinted selection mask with stronger edges, an eraser
 * brush outline and a crosshair for area tools. The arrow keys can nudge a rectangular area.
 * BuildProperties clears the panel and rebuilds it, choosing sections from the selected mark's
 * tool or from the active tool. Each control's handler changes the style through ChangeStyle or
 * the settings store, then rebuilds the panel when the set of visible controls may change. Range,
 * Check and Choose are shared row builders that add rows directly to the panel.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using AppBrushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using WpfKey = System.Windows.Input.Key;
using Jalralia.Core;
namespace Jalralia;

public sealed partial class EditorWindow : Window
{
    /// <summary>
    /// Makes a checkerboard brush: a light 16x16 tile with darker 8x8 squares at its top-left and
    /// bottom-right corners. Absolute viewport units keep each check the same size however large
    /// the painted area is.
    /// </summary>
    static Brush TransparencyGrid()
    {
        DrawingGroup group = new();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(222, 225, 229)), null,
            new RectangleGeometry(new Rect(0, 0, 16, 16))));
        SolidColorBrush dark = new(Color.FromRgb(195, 200, 207));
        group.Children.Add(new GeometryDrawing(dark, null,
            new RectangleGeometry(new Rect(0, 0, 8, 8))));
        group.Children.Add(new GeometryDrawing(dark, null,
            new RectangleGeometry(new Rect(8, 8, 8, 8))));
        return new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 16, 16)
        };
    }

    /// <summary>
    /// Draws in image pixel coordinates. Pen widths are divided by scale so outlines keep a steady
    /// on-screen thickness; for example, scale 2 gives a 0.5-pixel pen. The mask is drawn first,
    /// then the eraser outline, then the crosshair.
    /// </summary>
    void DrawPixels(DrawingContext dc)
    {
        if (selectionMask != null)
        {
            // The overlay is built only while maskPreview is null, so later redraws reuse the
            // cached bitmap until something clears it.
            if (maskPreview == null)
            {
                int width = image.PixelWidth, height = image.PixelHeight;
                // Uses four bytes per pixel. Unselected pixels are skipped and keep all-zero
                // bytes, so they stay fully transparent.
                byte[] overlay = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                        for (int x = 0; x < width; x++)
                    {
                        int i = y * width + x;
                        if (selectionMask[i] == 0)
                        {
                            continue;
                        }
                        // A pixel is an edge if it lies on the image border or any of its four
                        // neighbours is unselected. The border tests come first and short-circuit,
                        // so i-1, i+1, i-width and i+width are read only when in range. Without
                        // them, x == 0 would read the last pixel of the previous row.
                        bool edge = x == 0 || y == 0 || x == width - 1 || y == height - 1 ||
                            selectionMask[i - 1] == 0 || selectionMask[i + 1] == 0 ||
                            selectionMask[i - width] == 0 || selectionMask[i + width] == 0;
                        overlay[i * 4] = 180; overlay[i * 4 + 1] = 210; overlay[i * 4 + 2] = 0;
                        // Edge pixels get alpha 240 and interior pixels get 35, giving a strong
                        // outline around a faint tint.
                        overlay[i * 4 + 3] = edge ? (byte)240 : (byte)35;
                }
                maskPreview = Bitmap(overlay);
            }
            dc.DrawImage(maskPreview, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
        }
        if (tool == "Eraser" && eraserMode == "Image pixels")
        {
            Pen pen = new(Ui.Ink, 1 / scale);
            if (brushSquare)
            {
                // Centres the square on the pointer; for example, brushSize 10 at (50,50) gives a
                // rectangle from (45,45) that is 10 wide.
                dc.DrawRectangle(null, pen, new Rect(pointer.X - brushSize / 2, pointer.Y - brushSize / 2,
                    brushSize, brushSize));
            }
            else
            {
                dc.DrawEllipse(null, pen, pointer, brushSize / 2, brushSize / 2);
            }
        }
        if (tool is "Area select" or "Crop")
        {
            // The crosshair lines span the full image width and height through the pointer.
            Pen cursor = new(Ui.AccentBrush, .6 / scale);
            dc.DrawLine(cursor, new Point(pointer.X, 0), new Point(pointer.X, image.PixelHeight));
            dc.DrawLine(cursor, new Point(0, pointer.Y), new Point(image.PixelWidth, pointer.Y));
        }
    }
    /// <summary>
    /// Returns false when the key is not handled, so other key handling can still run. This happens
    /// when no area tool is active, no area exists, a drag is in progress, or the key is not an
    /// arrow.
    /// </summary>
    bool NudgeArea(KeyEventArgs e)
    {
        if (tool is not ("Area select" or "Crop") || area is null || dragging)
        {
            return false;
        }
        // Exact equality means only Shift on its own gives 10-pixel steps; Shift with Control
        // moves by 1.
        int step = Keyboard.Modifiers == ModifierKeys.Shift ? 10 : 1;
        int dx = e.Key == WpfKey.Left ? -step : e.Key == WpfKey.Right ? step : 0;
        int dy = e.Key == WpfKey.Up ? -step : e.Key == WpfKey.Down ? step : 0;
        if (dx == 0 && dy == 0) { return false; }
        // Converts the area to whole pixels and passes the image size to ClampMove, then stores
        // the result back as a Rect. The canvas and the panel's numbers are both refreshed.
        PixelRect moved = SelectionMath.ClampMove(Pixels(
            area.Value), dx, dy, image.PixelWidth, image.PixelHeight);
        area = new Rect(moved.X, moved.Y, moved.Width, moved.Height);
        Refresh();
        BuildProperties();
        return true;
    }
    /// <summary>
    /// Always starts from an empty panel. Every handler that changes what should be shown calls
    /// this method again rather than patching existing controls.
    /// </summary>
    void BuildProperties()
    {
        properties.Children.Clear();
        // With more than one annotation selected, only the count and the aggregate arrange
        // controls are shown.
        if (selectedIds.Count > 1)
        {
            properties.Children.Add(Ui.Label($"{selectedIds.Count} annotations selected", 18));
            properties.Children.Add(Ui.Label("Arrange", 15));
            BuildAggregateArrange();
            return;
        }
        Mark m = Target;
        // A selected mark determines the kind; otherwise the active tool does. Later, the pixel
        // and selection pages are picked by the active tool alone.
        string kind = selected >= 0 ? m.Tool : tool;
        properties.Children.Add(Ui.Label(kind == "Select / move" ? "Select" : kind == "Step" ? "Numbered steps" : kind, 18));
        properties.Children.Add(Ui.Caption(selected >= 0 ? "Selected element" : "Tool settings"));
        Grid tabs = new() { Margin = new Thickness(0, 10, 0, 12) };
        tabs.ColumnDefinitions.Add(new ColumnDefinition());
        tabs.ColumnDefinitions.Add(new ColumnDefinition());
        // Each iteration copies its own arrange flag for the lambda. The for loop's i is a single
        // shared variable, so a closure over i would see its final value.
        for (int i = 0; i < 2; i++)
        {
            bool arrange = i == 1;
            Button tab = Ui.Button(arrange ? "Arrange" : "Style", () => { arrangeTab = arrange; BuildProperties(); });
            tab.BorderThickness = new Thickness(0, 0, 0, 2);
            // The active tab gets the accent colour on both its bottom border and its text.
            // arrangeTab persists across rebuilds.
            tab.BorderBrush = arrangeTab == arrange ? Ui.AccentBrush : Ui.Line;
            tab.Foreground = arrangeTab == arrange ? Ui.AccentBrush : Ui.Ink;
            Grid.SetColumn(tab, i); tabs.Children.Add(tab);
        }
        properties.Children.Add(tabs);
        if (arrangeTab)
        {
            BuildArrange();
            return;
        }
        if (tool is "Smart select" or "Eraser")
        {
            BuildPixelProperties();
            return;
        }
        if (tool is "Area select" or "Crop")
        {
            BuildSelectionProperties();
            return;
        }
        // The kind checks below are not exclusive, so a kind collects every section it matches.
        // For example, Rectangle gets style, colour, line width, opacity and fill.
        if (kind is "Highlight" or "Rectangle" or "Ellipse" or "Arrow" or "Text" or "Line" or "Pen" or "Step" or "Callout")
        {
            BuildStyleProperties(m);
            BuildColourProperties(m);
        }
        if (kind is "Arrow" or "Line" or "Rectangle" or "Ellipse" or "Pen")
        {
            Range("Line width", 1, 20, m.Width, v => ChangeStyle(x => x with { Width = v }));
            Check("Dashed outline", m.Dashed, v => ChangeStyle(x => x with { Dashed = v }));
        }
        if (kind is "Arrow" or "Line")
        {
            BuildArrowProperties(m);
        }
        if (kind is "Pen" or "Highlight" or "Rectangle" or "Ellipse")
        {
            // Opacity is stored as a 0–1 fraction and edited as a percentage; 0.4 shows as 40, and
            // entering 40 stores 0.4.
            Range("Opacity", 5, 100, m.Opacity * 100, v => ChangeStyle(x => x with { Opacity = v / 100 }));
        }
        if (kind is "Rectangle" or "Ellipse")
        {
            if (kind == "Rectangle")
            {
                Range("Corner radius", 0, 150, m.Radius, v => ChangeStyle(x => x with { Radius = v }));
            }
            // A fill counts as on when its alpha is above zero. Turning it on copies the stroke
            // colour, and turning it off stores fully transparent black. The rebuild shows or
            // hides the fill opacity row.
            Check("Fill shape", Parse(m.Fill).A > 0, v => ChangeStyle(x => x with { Fill = v ? Hex(x.Colour) : "#00000000" }, rebuild: true));
            BuildColourControls(m, ColourTarget.Fill);
            if (Parse(m.Fill).A > 0)
            {
                Range("Fill opacity", 1, 100, m.FillOpacity * 100, v => ChangeStyle(x => x with { FillOpacity = v / 100 }));
            }
        }
        if (kind == "Step")
        {
            Choose("Shape", new[] { "Circle", "Square", "Rounded square", "Diamond" }, m.Shape,
                v => ChangeStyle(x => x with { Shape = v }));
            Range("Marker size", 18, 120, m.Size, v => ChangeStyle(x => x with { Size = v }));
            Range("Outline width", 1, 10, m.Width, v => ChangeStyle(x => x with { Width = v }));
            properties.Children.Add(Ui.Button("Label colour…", () =>
            {
                if (ColourPicker.Pick(this, m.LabelColour) is { } c)
                {
                    ChangeStyle(x => x with { LabelColour = c }, rebuild: true);
                }
            }));
            // For steps, the outline colour is kept in Fill. The picker opens on white while that
            // fill is transparent.
            properties.Children.Add(Ui.Button("Outline colour…", () =>
            {
                if (ColourPicker.Pick(this, Parse(m.Fill).A > 0 ? Hex(Parse(m.Fill)) : "#FFFFFF") is { } c)
                {
                    ChangeStyle(x => x with { Fill = c }, rebuild: true);
                }
            }));
            if (selected >= 0)
            {
                properties.Children.Add(Ui.Button("Edit value: " + m.Text, EditStepValue));
            }
            properties.Children.Add(Ui.Button($"Next number: {steps.Next}", () =>
            {
                string? text = Ui.Ask(this, "Step numbering", "Start or continue numbering from:", steps.Next.ToString());
                if (text == null) { return; }
                // Input that is not an integer, or is outside 0–9999, throws instead of changing
                // the numbering. Cancelling the dialog returns with nothing changed.
                if (!int.TryParse(text, out int number) || number is < 0 or > 9999)
                {
                    throw new InvalidOperationException("Enter a number from 0 to 9999.");
                }
                steps.SetNext(number);
                BuildProperties();
            }));
        }
        if (kind == "Callout")
        {
            Range("Outline width", 1, 12, m.Width, v => ChangeStyle(x => x with { Width = v }));
            // A radius of zero or less is displayed as 10, inside the 1–40 range.
            Range("Corner radius", 1, 40, m.Radius <= 0 ? 10 : m.Radius, v => ChangeStyle(x => x with { Radius = v }));
            BuildColourControls(m, ColourTarget.Fill);
            Range("Fill opacity", 0, 100, m.FillOpacity * 100, v => ChangeStyle(x => x with { FillOpacity = v / 100 }));
            if (selected >= 0)
            {
                // The list always opens on Custom, and choosing Custom does nothing. Any other
                // choice moves the tail end (X2, Y2) relative to the callout's bounds. For bounds
                // at (100,100) with size 200x50, Bottom gives (200, 210).
                Choose("Tail placement", new[] { "Custom", "Bottom left", "Bottom", "Bottom right", "Top", "Left", "Right" },
                    "Custom", choice =>
                    {
                        if (choice == "Custom")
                        {
                            return;
                        }
                        Rect b = marks[selected].Bounds;
                        Point target = choice switch
                        {
                            "Bottom left" => new Point(b.Left - 40, b.Bottom + 40),
                            "Bottom right" => new Point(b.Right + 40, b.Bottom + 40),
                            "Top" => new Point(b.X + b.Width / 2, Math.Max(0, b.Top - 60)),
                            "Left" => new Point(Math.Max(0, b.Left - 60), b.Y + b.Height / 2),
                            "Right" => new Point(b.Right + 60, b.Y + b.Height / 2),
                            _ => new Point(b.X + b.Width / 2, b.Bottom + 60)
                        };
                        // The target is clamped to the image, so a tail beyond the right or bottom
                        // edge stops at the border.
                        ChangeStyle(x => x with
                        {
                            X2 = Math.Clamp(target.X, 0, image.PixelWidth),
                            Y2 = Math.Clamp(target.Y, 0, image.PixelHeight)
                        });
                    });
            }
        }
        if (kind is "Text" or "Callout" && selected >= 0)
        {
            properties.Children.Add(Ui.Button(kind == "Callout" ? "Edit callout text…" : "Edit rich text…", EditSelectedText));
        }
        if (kind is "Blur" or "Redact")
        {
            // For a selected mark, the choice rewrites that mark's tool in place and commits it.
            // Without a selection, it switches the active tool instead.
            Choose("Effect", new[] { "Blur", "Redact" }, kind, v =>
            {
                if (selected >= 0)
                {
                    marks[selected] = marks[selected] with { Tool = v };
                    Commit();
                    BuildProperties();
                }
                else
                {
                    SelectTool(v);
                }
            });
        }
        if (kind == "Blur")
        {
            Choose("Style", new[] { "Soft", "Pixelate" }, m.BlurStyle, v => ChangeStyle(x => x with { BlurStyle = v }, rebuild: true));
            // The upper limit depends on the style: 100 for pixelate block size and 50 for soft
            // strength. The entered value is truncated to an int.
            Range(m.BlurStyle == "Pixelate" ? "Pixel block size" : "Blur strength",
                1, m.BlurStyle == "Pixelate" ? 100 : 50, m.BlurStrength, v => ChangeStyle(x => x with { BlurStrength = (int)v }));
            properties.Children.Add(Ui.Caption("For confidential information, use the opaque Redact tool."));
        }
        if (kind is not ("Select / move" or "Blur" or "Redact"))
        {
            BuildEffects(m);
        }
        if (kind is "Highlight" or "Rectangle" or "Ellipse" or "Arrow" or "Text" or "Line" or "Pen" or "Step" or "Callout")
        {
            // Target is read when the button is clicked, so the style saved is the one current at
            // that moment.
            properties.Children.Add(Ui.Button("☆  Save as quick style", () => SaveQuickStyle(Target)));
        }
    }
    /// <summary>The page that the canvas menu's "Edit annotation / properties" asks for; it only uses Other.</summary>
    enum MenuDestination { Other }
    /// <summary>
    /// Opens the selection's own editor where it has one: text and callouts their text editor,
    /// steps their value. Anything else shows the style page of the property pane, scrolled to
    /// its top.
    /// </summary>
    void ShowPropertyPage(MenuDestination destination)
    {
        string? kind = selected >= 0 ? marks[selected].Tool : null;
        if (kind is "Text" or "Callout")
        {
            EditSelectedText();
            return;
        }
        if (kind == "Step")
        {
            EditStepValue();
            return;
        }
        // Forces the Style tab before rebuilding, then scrolls only if the panel sits directly
        // inside a ScrollViewer.
        arrangeTab = false;
        BuildProperties();
        (properties.Parent as ScrollViewer)?.ScrollToTop();
    }
    void BuildColourProperties(Mark m)
    {
        properties.Children.Add(Ui.Caption("Colour palette"));
        // The palette combo matches entries by name against the stored active palette.
        var palettes = Palettes.All(store);
        ComboBox combo = new()
        {
            ItemsSource = palettes,
            SelectedValuePath = nameof(ColourPalette.Name),
            SelectedValue = store.Settings.ActivePalette,
            Margin = new Thickness(4)
        };
        // If the stored name matches no palette, the first one is shown. This is set before the
        // handler is attached, so the fallback neither saves settings nor rebuilds the panel.
        if (combo.SelectedIndex < 0)
        {
            combo.SelectedIndex = 0;
        }
        combo.SelectionChanged += (_, _) =>
        {
            // A null selection is stored as "Standard". Settings are saved right away, and the
            // rebuild redraws the swatches from the new palette.
            store.Settings.ActivePalette = combo.SelectedValue?.ToString() ?? "Standard";
            store.Save();
            BuildProperties();
        };
        properties.Children.Add(combo);
        BuildColourControls(m, ColourTarget.Stroke);
        // The manager runs modally, and the panel is rebuilt afterwards so palette edits show up.
        properties.Children.Add(Ui.Button("Manage palettes…", () =>
        {
            new PaletteManagerWindow(this, store).ShowDialog();
            BuildProperties();
        }));
    }
    void ApplyColour(string value, ColourTarget target)
    {
        // The colour is recorded as recent before it is applied. The rebuild moves the
        // active-swatch border and updates the recent row.
        Palettes.Remember(store, value);
        ChangeStyle(m => AnnotationColours.Apply(m, value, target), rebuild: true);
    }
    /// <summary>
    /// Arms the eyedropper: the next press on the image is taken by PointerDown, which samples the
    /// colour there and applies it to the target.
    /// </summary>
    void PickEyedropper(ColourTarget target)
    {
        pickingColourTarget = target;
        pickingColour = true;
        surface.Cursor = Cursors.Cross;
        Refresh();
    }
    void BuildColourControls(Mark m, ColourTarget target)
    {
        string label = target == ColourTarget.Fill ? "Fill" : "Stroke";
        properties.Children.Add(Ui.Caption(label + " colour"));
        // Fill is compared as stored, while stroke is compared through Hex of the colour. The
        // comparison string therefore depends on the target.
        string current = target == ColourTarget.Fill ? m.Fill : Hex(m.Colour);
        void row(IEnumerable<string> items)
        {
            WrapPanel panel = new()
            {
                Margin = new Thickness(0, 2, 0, 8),
                ToolTip = $"{label}; Control-click opens its colour editor."
            };
            foreach (string item in items)
            {
                // Case-insensitive, so "#ff0000" marks "#FF0000" as active.
                bool active = string.Equals(item, current, StringComparison.OrdinalIgnoreCase);
                Button swatch = new()
                {
                    Width = 27, Height = 27, Margin = new Thickness(4), Tag = item,
                    BorderThickness = new Thickness(active ? 2 : 1),
                    BorderBrush = active ? Ui.AccentBrush : Ui.Line,
                    ToolTip = item,
                    Content = new System.Windows.Shapes.Ellipse
                    {
                        Width = 17, Height = 17,
                        Fill = new SolidColorBrush(item.Length == 7 ? (Color)ColorConverter.ConvertFromString(item) : Colors.Transparent),
                        Stroke = item.Length == 7 ? null : new SolidColorBrush(Color.FromRgb(190, 196, 204)),
                        StrokeThickness = item.Length == 7 ? 0 : 1
                    }
                };
                swatch.Click += (_, _) =>
                {
                    // A Control-click opens the picker seeded with that swatch's colour. A plain
                    // click applies the swatch unless it is already the current colour.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        if (ColourPicker.Pick(Window.GetWindow(panel), (string)swatch.Tag) is { } c)
                        {
                            ApplyColour(c, target);
                        }
                    }
                    else if (item != current)
                    {
                        ApplyColour(item, target);
                    }
                };
                panel.Children.Add(swatch);
            }
            properties.Children.Add(panel);
        }
        row(Palettes.Colours(store));
        // Recent colours are filtered to valid hex values and capped at eight; a null list counts
        // as empty.
        string[] recent = (store.Settings.RecentColours ?? new()).Where(c => ProjectFiles.IsHex(c)).Take(8).ToArray();
        if (recent.Length > 0)
        {
            properties.Children.Add(Ui.Caption("Recent " + label.ToLowerInvariant() + " colours"));
            row(recent);
        }
        WrapPanel controls = new();
        controls.Children.Add(Ui.Button("Custom…", () =>
        {
            if (ColourPicker.Pick(this, current) is { } c)
            {
                ApplyColour(c, target);
            }
        }));
        controls.Children.Add(Ui.Button("Eyedropper", () => PickEyedropper(target),
            "Pick " + label.ToLowerInvariant() + " colour from the screenshot"));
        if (target == ColourTarget.Fill)
        {
            // No fill applies fully transparent black through the same path as any other colour.
            controls.Children.Add(Ui.Button("No fill", () => ApplyColour("#00000000", target)));
        }
        properties.Children.Add(controls);
    }
    /// <summary>
    /// The starting value is clamped into min–max before display. Edits take effect only on focus
    /// loss or Enter, not on each keystroke.
    /// </summary>
    void Range(string title, double min, double max, double value, Action<double> change)
    {
        value = Math.Clamp(value, min, max);
        Grid row = new() { Margin = new Thickness(4, 3, 4, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.Children.Add(new TextBlock { Text = title, Foreground = Ui.Ink, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        // Invariant culture with "0.#" keeps a dot as the decimal separator and one decimal place,
        // so 12.34 shows as "12.3".
        TextBox box = new() { Text = value.ToString("0.#", CultureInfo.InvariantCulture), Padding = new Thickness(8, 5, 8, 5), ToolTip = $"{title} ({min}–{max}); enter a number" };
        Grid.SetColumn(box, 1); row.Children.Add(box);
        properties.Children.Add(row);
        // last holds the most recent accepted value. Text that Ui.Number rejects is replaced with
        // it and change is not called.
        double last = value;
        void commit()
        {
            if (!Ui.Number(box.Text, min, max, out double parsed))
            {
                box.Text = last.ToString("0.#", CultureInfo.InvariantCulture);
                return;
            }
            last = parsed;
            change(parsed);
        }
        box.LostKeyboardFocus += (_, _) => commit();
        box.KeyDown += (_, e) => { if (e.Key == WpfKey.Enter) { commit(); } };
    }

    void Check(string text, bool value, Action<bool> change) =>
        properties.Children.Add(Switch(text, value, change));
    /// <summary>
    /// If current is not among items, the first item is selected. This happens before the handler
    /// is attached, so the fallback does not fire change. A null selection later reports items[0].
    /// </summary>
    void Choose(string label, string[] items, string current, Action<string> change)
    {
        Grid row = new() { Margin = new Thickness(4, 3, 4, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(142) });
        row.Children.Add(new TextBlock { Text = label, Foreground = Ui.Ink, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        ComboBox combo = new() { ItemsSource = items, SelectedItem = current, MinHeight = 30 };
        if (combo.SelectedIndex < 0) { combo.SelectedIndex = 0; }
        Grid.SetColumn(combo, 1); row.Children.Add(combo);
        properties.Children.Add(row);
        combo.SelectionChanged += (_, _) => change(combo.SelectedItem?.ToString() ?? items[0]);
    }}
