/*
 * Builds the editor's borderless title bar and command strip, and implements pixel-level editing:
 * colour-based smart selection, a brush eraser that works on image pixels, masked copies, and text
 * grabbing through OCR. The tool settings and the selection mask are reached through forwarding
 * properties on `active`. A brush gesture runs PixelDown, then PaintPixels on each move, then
 * EndPixels, which either restores the snapshot or calls Commit. Selection masks hold one byte per
 * image pixel, with 0–255 coverage. CurrentMask turns a rectangular `area` into such a mask when
 * no pixel mask exists.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Jalralia.Core;

namespace Jalralia;

public sealed partial class EditorWindow : Window
{
    FrameworkElement EditorHeader()
    {
        // WindowStyle None plus WindowChrome replaces the system title bar. CaptionHeight 46
        // matches the header DockPanel's height, so dragging the header row moves the window.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 46,
            ResizeBorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(0),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false
        });
        var root = new StackPanel();
        var header = new DockPanel { Height = 46, Margin = new Thickness(14, 0, 4, 0) };
        var windowControls = new StackPanel { Orientation = Orientation.Horizontal };
        // The right-docked controls and the brand are added before documentCaption. DockPanel's
        // last child fills the leftover width, so the caption takes the remaining space and trims
        // with an ellipsis.
        DockPanel.SetDock(windowControls, Dock.Right);
        var themeMenu = new ContextMenu { Background = Ui.Panel, Foreground = Ui.Ink };
        foreach (var theme in ThemeCatalog.All)
        {
            // The checked state is read once from the saved theme id when the header is built.
            var item = new MenuItem { Header = theme.Name, IsCheckable = true, IsChecked = store.Settings.ThemeId == theme.Id };
            item.Click += (_, _) =>
            {
                store.Settings.ThemeId = theme.Id;
                store.Save();
                Ui.ApplyTheme(theme.Id);
                // IsCheckable alone would only toggle the clicked item, so every other item is
                // unchecked by hand to make the menu a single choice.
                foreach (MenuItem candidate in themeMenu.Items) candidate.IsChecked = candidate == item;
            };
            themeMenu.Items.Add(item);
        }
        // A left click opens the menu through IsOpen. Setting ContextMenu and PlacementTarget also
        // makes a right click open it and anchors it to this button.
        var themeButton = Ui.Button("◐", () => themeMenu.IsOpen = true, "Choose theme");
        themeButton.ContextMenu = themeMenu;
        themeMenu.PlacementTarget = themeButton;
        windowControls.Children.Add(themeButton);
        windowControls.Children.Add(Ui.Button("−", () => SystemCommands.MinimizeWindow(this), "Minimise"));
        var maximise = Ui.Button("□", () =>
        {
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        }, "Maximise / restore");
        // The glyph follows every window state change, including ones made by system commands
        // rather than by this button.
        StateChanged += (_, _) => ((ContentControl)maximise).Content = WindowState == WindowState.Maximized ? "❐" : "□";
        windowControls.Children.Add(maximise);
        windowControls.Children.Add(Ui.Button("×", Close, "Close"));
        foreach (var child in windowControls.Children)
        {
            ((FrameworkElement)child).Width = 42;
            ((FrameworkElement)child).Height = 34;
            ((Control)child).Padding = new Thickness(4);
            ((Control)child).BorderThickness = new Thickness(0);
            // Inside WindowChrome's caption area, clicks go to window dragging unless an element
            // is marked hit-test visible, so each button needs this to receive clicks.
            WindowChrome.SetIsHitTestVisibleInChrome((IInputElement)child, true);
        }
        header.Children.Add(windowControls);
        var brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(Brand.Icon(Ui.AccentBrush, 26));
        brand.Children.Add(new TextBlock { Text = "Jalralia", FontWeight = FontWeights.Bold, FontSize = 18, Foreground = Ui.Ink, Margin = new Thickness(9, 0, 18, 0) });
        brand.Children.Add(new Border { Width = 1, Height = 26, Background = Ui.Line, Margin = new Thickness(0, 0, 18, 0) });
        header.Children.Add(brand);
        documentCaption.VerticalAlignment = VerticalAlignment.Center;
        documentCaption.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(documentCaption);
        root.Children.Add(header);

        var helpMenu = new ContextMenu { Background = Ui.Panel, Foreground = Ui.Ink, BorderBrush = Ui.Line };
        var help = new MenuItem { Header = "Help · F1" };
        help.Click += (_, _) => ShowTutorial();
        helpMenu.Items.Add(help);
        var about = new MenuItem { Header = "About Jalralia" };
        about.Click += (_, _) => AboutWindow.Show(this, store);
        helpMenu.Items.Add(about);
        var feedback = new MenuItem { Header = "Send feedback…" };
        // The feedback window receives the flattened image as it is at the moment of the click.
        feedback.Click += (_, _) => FeedbackWindow.Show(this, store, Flatten());
        helpMenu.Items.Add(feedback);

        var menu = new DockPanel { Margin = new Thickness(10, 2, 10, 8) };
        var export = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(export, Dock.Right);
        export.Children.Add(Ui.Action("save", "Save project", SaveProject, tip: "Save an editable .jalralia project"));
        export.Children.Add(Ui.Action("copy", "Copy", Copy, tip: "Copy selection or image — Ctrl+C"));
        var exportMenu = new ContextMenu { Background = Ui.Panel, Foreground = Ui.Ink, BorderBrush = Ui.Line };
        var saveImage = new MenuItem { Header = "Save image…  Ctrl+S" };
        saveImage.Click += (_, _) => Save();
        exportMenu.Items.Add(saveImage);
        var saveDirect = new MenuItem { Header = "Save directly to output folder" };
        saveDirect.Click += (_, _) => SaveDirect();
        exportMenu.Items.Add(saveDirect);
        var grabText = new MenuItem { Header = "Grab text… (English, local)" };
        grabText.Click += (_, _) => GrabText();
        exportMenu.Items.Add(grabText);
        var saveAndCopy = new MenuItem { Header = "Copy + save…" };
        saveAndCopy.Click += (_, _) => CopyAndSave();
        exportMenu.Items.Add(saveAndCopy);
        var exportButton = Ui.Action("save", "Export ▾", () => exportMenu.IsOpen = true, true, "Save an image or copy and save");
        exportButton.ContextMenu = exportMenu;
        exportMenu.PlacementTarget = exportButton;
        export.Children.Add(exportButton);
        var helpButton = Ui.Button("Help  F1", () =>
        {
            if (helpMenu.IsOpen) helpMenu.IsOpen = false;
            else helpMenu.IsOpen = true;
        }, "Help and app information");
        helpButton.ContextMenu = helpMenu;
        helpMenu.PlacementTarget = helpButton;
        export.Children.Add(helpButton);
        menu.Children.Add(export);
        var tools = new StackPanel { Orientation = Orientation.Horizontal };
        var captureMenu = new ContextMenu { Background = Ui.Panel, Foreground = Ui.Ink };
        foreach (var (label, value) in new[] { ("Region", "area"), ("Window", "window"), ("Full screen", "full") })
        {
            var item = new MenuItem { Header = label };
            // Capture is passed to the first open HomeWindow. If none is open, the
            // null-conditional call does nothing.
            item.Click += (_, _) => Application.Current.Windows.OfType<HomeWindow>().FirstOrDefault()?.BeginCapture(value);
            captureMenu.Items.Add(item);
        }
        var capture = Ui.Action("region", "Capture ▾", () => captureMenu.IsOpen = true, true);
        capture.ContextMenu = captureMenu;
        captureMenu.PlacementTarget = capture;
        tools.Children.Add(capture);
        tools.Children.Add(Ui.Action("open", "Open", OpenAnother));
        tools.Children.Add(new Border { Width = 1, Background = Ui.Line, Margin = new Thickness(8, 5, 8, 5) });
        tools.Children.Add(undo);
        tools.Children.Add(redo);
        menu.Children.Add(tools);
        // Only Button children are resized, so the separator Border keeps its own size.
        foreach (var strip in new[] { tools, export })
            foreach (var button in strip.Children.OfType<Button>())
            {
                button.Padding = new Thickness(10, 7, 10, 7);
                button.Height = 36;
            }
        root.Children.Add(new Border { Child = menu, BorderBrush = Ui.Line, BorderThickness = new Thickness(0, 1, 0, 1) });
        return root;
    }

    /// <summary>
    /// Places a 5-pixel splitter in the given column. PreviousAndNext makes it resize the columns
    /// on either side of that column.
    /// </summary>
    static void AddDivider(Grid grid, int column)
    {
        var splitter = new GridSplitter
        {
            Width = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Ui.Line,
            ResizeDirection = GridResizeDirection.Columns,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            ShowsPreview = true,
            ToolTip = "Drag to resize panel"
        };
        Grid.SetColumn(splitter, column);
        grid.Children.Add(splitter);
    }

    /// <summary>
    /// Crops the flattened image to the rectangular selection when there is one, checks its size,
    /// encodes it as PNG in memory and opens a review window. Any exception becomes an information
    /// message instead of propagating.
    /// </summary>
    public void GrabText()
    {
        try
        {
            CancelGesture();
            var source = Flatten();
            // Only the rectangle `area` crops the image. A pixel selectionMask from smart select
            // is not used here, so text is read from the full image in that case.
            if (area is { } region)
            {
                var bounds = Pixels(region);
                // A zero-width or zero-height rectangle falls back to the whole image.
                if (bounds.Width > 0 && bounds.Height > 0)
                    source = new CroppedBitmap(source, new Int32Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height));
            }
            if (!OcrService.ValidInput(source.PixelWidth, source.PixelHeight, 1))
                throw new InvalidOperationException("Grab text accepts up to 40 million pixels and 16000 pixels per side. Select a smaller rectangle.");
            // Keep OCR pixels in memory; the only file is OcrService's temporary PNG, deleted once read.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var stream = new OcrPngStream();
            encoder.Save(stream);
            // The encoded PNG is capped at OcrService.MaxPngBytes (32 MiB), on top of
            // the pixel-count check.
            if (stream.Length > OcrService.MaxPngBytes)
                throw new InvalidOperationException("Grab text PNG is larger than 32 MB. Select a smaller rectangle.");
            // The review window gets a byte copy of the PNG, so it does not depend on the stream,
            // which is disposed when this block ends.
            new OcrReviewWindow(this, stream.ToArray(), source.PixelWidth, source.PixelHeight, documentName).Show();
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Grab text", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// These properties keep no state of their own. Every read and write goes to whatever `active`
    /// refers to at that moment.
    /// </summary>
    byte[] selectionMask { get => active.selectionMask; set => active.selectionMask = value; }
    BitmapSource maskPreview { get => active.maskPreview; set => active.maskPreview = value; }
    string eraserMode { get => active.eraserMode; set => active.eraserMode = value; }
    string selectionMode { get => active.selectionMode; set => active.selectionMode = value; }
    double brushSize { get => active.brushSize; set => active.brushSize = value; }
    double brushSoftness { get => active.brushSoftness; set => active.brushSoftness = value; }
    bool brushSquare { get => active.brushSquare; set => active.brushSquare = value; }
    bool eraseSolid { get => active.eraseSolid; set => active.eraseSolid = value; }
    bool smartContiguous { get => active.smartContiguous; set => active.smartContiguous = value; }
    int smartTolerance { get => active.smartTolerance; set => active.smartTolerance = value; }
    Color eraseColour { get => active.eraseColour; set => active.eraseColour = value; }
    /// <summary>
    /// Converts any pixel format to Bgra32 and copies it into a packed array with a stride of width
    /// × 4. For example, a 3×2 image gives 24 bytes, and pixel (x, y) starts at (y × 3 + x) × 4 in
    /// B, G, R, A order.
    /// </summary>
    static byte[] Bytes(BitmapSource source)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var data = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(data, converted.PixelWidth * 4, 0);
        return data;
    }
    /// <summary>
    /// The bytes are read using the current image's size, so the array must be exactly width ×
    /// height × 4 for `image`. Freezing makes the result immutable.
    /// </summary>
    BitmapSource Bitmap(byte[] bytes)
    {
        var result = BitmapSource.Create(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Bgra32, null, bytes, image.PixelWidth * 4);
        result.Freeze();
        return result;
    }
    void ClearPixelSelection() { selectionMask = null; maskPreview = null; }

    /// <summary>
    /// A pixel mask takes priority over the rectangle, and the result is null when neither exists.
    /// The stored array itself is returned, not a copy, so changing the result changes the
    /// selection.
    /// </summary>
    byte[] CurrentMask()
    {
        if (selectionMask != null) return selectionMask;
        if (area is not { } region) return null;
        var bounds = Pixels(region);
        var mask = new byte[image.PixelWidth * image.PixelHeight];
        // Each row of the rectangle is filled with 255. For example, with width 10 and bounds X=2,
        // Y=1, W=3, H=2, indices 12–14 and 22–24 are set.
        for (var y = bounds.Y; y < bounds.Y + bounds.Height; y++)
            Array.Fill(mask, byte.MaxValue, y * image.PixelWidth + bounds.X, bounds.Width);
        return mask;
    }

    /// <summary>
    /// Returns true when this method handles the press, which happens only for smart select or for
    /// the eraser in image-pixel mode. Otherwise it returns false and leaves the press to the
    /// caller.
    /// </summary>
    bool PixelDown(Point p)
    {
        pointer = p;
        if (tool == "Smart select")
        {
            // Colours are sampled from the flattened, visible image. The click is clamped into the
            // image, so x = −3 samples column 0.
            var mask = PixelSelection.Select(Bytes(Flatten()), image.PixelWidth, image.PixelHeight,
                Math.Clamp((int)p.X, 0, image.PixelWidth - 1), Math.Clamp((int)p.Y, 0, image.PixelHeight - 1), smartTolerance, smartContiguous);
            // The first click starts from an empty mask of the same length. Combine then merges
            // the new region using the lower-cased mode.
            selectionMask ??= new byte[mask.Length];
            PixelSelection.Combine(selectionMask, mask, selectionMode.ToLowerInvariant());
            maskPreview = null;
            // Clearing the rectangle and the element selection leaves the pixel mask as the only
            // selection.
            area = null;
            selected = -1;
            BuildProperties();
            Refresh();
            return true;
        }
        if (tool != "Eraser" || eraserMode == "Elements") return false;
        // image is kept as a snapshot for cancelling, and brushSource is a fixed Bgra copy that
        // every repaint starts from. brushMask collects coverage over the whole gesture.
        brushOriginal = image;
        brushSource = Bytes(image);
        brushMask = new byte[image.PixelWidth * image.PixelHeight];
        brushLast = p;
        pixelGesture = true;
        dragging = true;
        // Capturing the mouse keeps move events coming while the pointer is outside the surface,
        // until EndPixels releases it.
        surface.CaptureMouse();
        PaintPixels(p);
        return true;
    }
    void PaintPixels(Point p)
    {
        if (!pixelGesture || brushMask == null || brushSource == null) return;
        // Snaps the point to the centre of its pixel and keeps it inside the image. For example, x
        // 12.7 becomes 12.5 and x −4 becomes 0.5.
        p = new Point(Math.Clamp(Math.Floor(p.X) + .5, .5, image.PixelWidth - .5), Math.Clamp(Math.Floor(p.Y) + .5, .5, image.PixelHeight - .5));
        var distance = (p - brushLast).Length;
        // Brush stamps are spaced about a fifth of the diameter apart, at least 1 px, so fast
        // drags leave no gaps. With size 50 and a distance of 23, spacing is 10, giving 3 stamps.
        // On the first call brushLast equals p, so one stamp is placed at p.
        var steps = Math.Max(1, (int)Math.Ceiling(distance / Math.Max(1, brushSize / 5)));
        for (var step = 1; step <= steps; step++)
        {
            var point = brushLast + (p - brushLast) * ((double)step / steps);
            PixelSelection.Brush(brushMask, image.PixelWidth, image.PixelHeight, point.X, point.Y, brushSize, brushSquare, brushSoftness);
        }
        brushLast = p;
        // The brush coverage is scaled by the current selection, so painting outside it has no
        // effect. For example, coverage 255 with selection 128 gives 255 × 128 / 255 = 128.
        var effective = (byte[])brushMask.Clone();
        if (CurrentMask() is { } selected)
            for (var index = 0; index < effective.Length; index++)
                effective[index] = (byte)(effective[index] * selected[index] / 255);
        // Each repaint applies the whole gathered mask to a fresh copy of the original bytes.
        // Going over the same spot again therefore never erases past that mask's coverage.
        var target = (byte[])brushSource.Clone();
        PixelSelection.Apply(target, effective, eraseColour.B, eraseColour.G, eraseColour.R, eraseSolid ? (byte)255 : (byte)0);
        image = Bitmap(target);
        // Clearing renderCache makes Refresh draw from the new image.
        renderCache = null;
        Refresh();
    }
    void EndPixels(bool cancel)
    {
        // This guard makes extra calls, such as a cancel after a normal end, do nothing.
        if (!pixelGesture) return;
        pixelGesture = false;
        dragging = false;
        surface.ReleaseMouseCapture();
        // A cancel puts back the pre-gesture image without committing. Otherwise the painted image
        // is passed to Commit.
        if (cancel && brushOriginal != null) { image = brushOriginal; renderCache = null; Refresh(); }
        else Commit();
        brushOriginal = null;
        brushSource = null;
        brushMask = null;
        BuildProperties();
    }
    /// <summary>
    /// Works with either the rectangle or the pixel mask. Both are cleared afterwards, so the
    /// erased region is no longer selected.
    /// </summary>
    void EraseSelection()
    {
        var mask = CurrentMask();
        if (mask == null) return;
        var data = Bytes(image);
        PixelSelection.Apply(data, mask, eraseColour.B, eraseColour.G, eraseColour.R, eraseSolid ? (byte)255 : (byte)0);
        image = Bitmap(data);
        area = null;
        ClearPixelSelection();
        Commit();
        BuildProperties();
    }
    /// <summary>
    /// Reads selectionMask directly, not CurrentMask, so only a pixel selection is copied here. The
    /// result scales each pixel's alpha by the mask and is cropped to the mask's bounds.
    /// </summary>
    BitmapSource MaskedCopy()
    {
        var mask = selectionMask;
        var bounds = PixelSelection.Bounds(mask, image.PixelWidth, image.PixelHeight);
        if (bounds.Width < 1 || bounds.Height < 1) throw new InvalidOperationException("The selection is empty. Select an area first.");
        var data = Bytes(Flatten());
        for (var index = 0; index < mask.Length; index++)
        {
            // For example, alpha 200 with mask 128 becomes 200 × 128 / 255 = 100.
            data[index * 4 + 3] = (byte)(data[index * 4 + 3] * mask[index] / 255);
            // Fully transparent pixels also get their colour channels zeroed, so no hidden colour
            // stays in the copy.
            if (data[index * 4 + 3] == 0) data[index * 4] = data[index * 4 + 1] = data[index * 4 + 2] = 0;
        }
        return new CroppedBitmap(Bitmap(data), new Int32Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height));
    }

    /// <summary>
    /// Adds controls to `properties` based on the tool. Callbacks that change which controls should
    /// appear call BuildProperties to rebuild the panel.
    /// </summary>
    void BuildPixelProperties()
    {
        if (tool == "Smart select")
        {
            Range("Colour tolerance", 0, 255, smartTolerance, value => smartTolerance = (int)value);
            Check("Connected pixels only", smartContiguous, value => smartContiguous = value);
            Choose("Selection operation", ["Replace", "Add", "Subtract"], selectionMode, value => selectionMode = value);
            properties.Children.Add(Ui.Caption("Click a colour region, then copy or erase it. Selection uses the visible image; erase changes only source pixels."));
        }
        else
        {
            Choose("Eraser mode", ["Elements", "Image pixels"], eraserMode, value =>
            {
                eraserMode = value;
                BuildProperties();
            });
            if (eraserMode == "Image pixels")
            {
                Range("Brush diameter (px)", 1, 300, brushSize, value => brushSize = value);
                Choose("Brush shape", ["Round", "Square"], brushSquare ? "Square" : "Round", value => brushSquare = value == "Square");
                // Softness is stored from 0 to 1 but shown as a percentage, so 40 % is stored as
                // 0.4.
                Range("Softness (%)", 0, 100, brushSoftness * 100, value => brushSoftness = value / 100);
            }
        }
        // Both smart-select erasing and the pixel brush pass eraseSolid to Apply, so they share
        // this option. A solid fill uses alpha 255, and otherwise alpha is 0.
        if (tool == "Smart select" || eraserMode == "Image pixels")
        {
            Check("Replace with solid colour", eraseSolid, value =>
            {
                eraseSolid = value;
                BuildProperties();
            });
            if (eraseSolid)
                properties.Children.Add(Ui.Button("Replacement colour…", () =>
                {
                    if (ColourPicker.Pick(this, Hex(eraseColour)) is { } value) eraseColour = Parse(value);
                }));
            properties.Children.Add(Ui.Caption("Otherwise pixels become transparent. Annotations stay intact. Undo restores the edit."));
        }
        // The selection actions appear for either a rectangle or a pixel mask.
        if (CurrentMask() != null)
        {
            properties.Children.Add(Ui.Button("Copy selection", Copy));
            properties.Children.Add(Ui.Button("Grab text…", GrabText, "Recognise rendered rectangle or full image · English only"));
            properties.Children.Add(Ui.Button("Save selection…", () => Images.Save(this, CopySource(), store)));
            properties.Children.Add(Ui.Button("Erase selected pixels", EraseSelection));
            // Inverting needs a full-image mask, so CurrentMask first turns a rectangle into one.
            // The rectangle is then cleared so the inverted mask is the only selection. A stored
            // pixel mask is inverted in place.
            properties.Children.Add(Ui.Button("Invert selection", () => { selectionMask = CurrentMask(); PixelSelection.Invert(selectionMask); area = null; maskPreview = null; BuildProperties(); Refresh(); }));
            properties.Children.Add(Ui.Button("Clear selection", () => { area = null; ClearPixelSelection(); BuildProperties(); Refresh(); }));
        }
    }
}
