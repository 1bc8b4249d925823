/*
 * Provides a modal editor for a rich-text mark and a renderer that draws that mark clipped to a
 * fixed box. Both paths turn the mark into a FlowDocument with ReadDocument and size and decorate
 * it with StyleBox, so the editor preview and the drawn image share size, padding, wrapping, fill
 * and border. On Apply, the edited document is saved back as RTF (held as a Latin-1 string) and as
 * plain text, with box settings read from the option fields by ReadStyle. Draw builds one laid-out
 * Border per Mark instance and reuses it, so a changed style must arrive as a new Mark, as the
 * `with` copies in Edit produce. Limit, Dimension and TryNumber keep the numeric ranges that the
 * editor and renderer share.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using FontFamily = System.Windows.Media.FontFamily;
using FontStyle = System.Windows.FontStyle;
using FontWeight = System.Windows.FontWeight;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace Jalralia;

/// <summary>Edits and renders rich text with WPF's FlowDocument and a visibly clipped fixed box.</summary>
public static class RichTextEditor
{
    /// <summary>
    /// Cap of 2 × 1024 × 1024 = 2,097,152. Edit checks it against the saved RTF byte count and
    /// ReadDocument against the string length; Latin-1 maps one byte to one char, so both measure
    /// the same thing.
    /// </summary>
    internal const int MaximumRtfLength = 2 * 1024 * 1024;
    /// <summary>
    /// Keyed weakly by Mark identity, so an entry lasts only while its Mark is reachable. GetValue
    /// runs the factory once per instance.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mark, Border> visuals = new();

    /// <summary>
    /// Returns a `with` copy of initial when Apply succeeds, or null when the dialog is cancelled
    /// or closed; initial itself is never changed.
    /// </summary>
    public static Mark? Edit(Window owner, Mark initial)
    {
        Window window = new() { Owner = owner, Title = "Edit rich text", Width = 1000, Height = 760, MinWidth = 740, MinHeight = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Theme(window);
        DockPanel root = new() { Margin = new Thickness(16) };
        StackPanel header = new();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(Ui.Label("Rich text", 21));
        header.Children.Add(Ui.Caption("Select text to format it. The box below uses the same size, wrapping and clipping as the image."));

        WrapPanel format = new() { Margin = new Thickness(0, 5, 0, 5) };
        header.Children.Add(format);
        // recovered is true only when RTF was present but could not be loaded; it selects the
        // warning shown at 59.
        FlowDocument document = ReadDocument(initial, out bool recovered);
        RichTextBox editor = MakeTextBox(document, true);
        // Aligned left and top so the explicit size StyleBox sets is kept rather than stretched by
        // the ScrollViewer.
        Border preview = new() { Child = editor, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        // Hex drops alpha, so a stored "#00000000" opens the picker as "#000000"; white is used
        // only when Fill cannot be parsed.
        string fillColour = Hex(ReadColour(initial.Fill, Colors.White));
        Color borderColour = initial.Colour;
        ComboBox family = new() { Width = 185, Margin = new Thickness(3), IsEditable = true, ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).Distinct().OrderBy(f => f).ToArray(), Text = initial.FontFamily, ToolTip = "Selected text font family" };
        format.Children.Add(family);
        ComboBox size = new() { Width = 76, IsEditable = true, Margin = new Thickness(3), ToolTip = "Selected text size in pixels" };
        foreach (double value in new[] { 10.0, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 64, 72, 96 }) size.Items.Add(value);
        size.Text = Number(initial.FontSize);
        format.Children.Add(size);
        TextBlock message = Ui.Caption(recovered ? "The saved RTF could not be read; the plain text has been recovered." : "Text outside the box is clipped. Enlarge the box to show more content.");
        // updatingFormat mutes the combo handlers while SelectionChanged writes the selection's
        // font back into them. Without it, merely moving the caret would reapply formatting.
        bool updatingFormat = false;
        // The last text shown in each combo, so losing focus applies a value only when the user
        // typed something different.
        string displayedFamily = family.Text, displayedSize = size.Text;
        // Applies a typed family name; an ArgumentException from building or applying it becomes a
        // message instead of escaping.
        void ApplyFamily()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(family.Text))
                    editor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(family.Text.Trim()));
            }
            catch (ArgumentException) { message.Text = "Choose a valid font family."; }
        }
        // Uses the same 6–300 range ReadDocument enforces; on bad input the selection keeps its
        // size and only the message changes.
        void ApplySize()
        {
            if (TryNumber(size.Text, 6, 300, out double value))
                editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, value);
            else message.Text = "Font size must be between 6 and 300 pixels.";
        }
        family.SelectionChanged += (_, _) => { if (!updatingFormat && family.SelectedItem is string value) { editor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(value)); displayedFamily = value; } };
        family.LostKeyboardFocus += (_, _) => { if (!updatingFormat && family.Text != displayedFamily) { ApplyFamily(); displayedFamily = family.Text; } };
        // Return applies the typed family and hands focus back to the editor; Handled stops the
        // key going further.
        family.KeyDown += (_, e) => { if (e.Key == Key.Return) { ApplyFamily(); editor.Focus(); e.Handled = true; } };
        size.SelectionChanged += (_, _) => { if (!updatingFormat && size.SelectedItem is double value) { editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, value); displayedSize = Number(value); } };
        size.LostKeyboardFocus += (_, _) => { if (!updatingFormat && size.Text != displayedSize) { ApplySize(); displayedSize = size.Text; } };
        size.KeyDown += (_, e) => { if (e.Key == Key.Return) { ApplySize(); editor.Focus(); e.Handled = true; } };
        // A selection with mixed fonts yields a value that is neither FontFamily nor double, so
        // the combos show empty text.
        editor.SelectionChanged += (_, _) =>
        {
            updatingFormat = true;
            try
            {
                family.Text = editor.Selection.GetPropertyValue(TextElement.FontFamilyProperty) is FontFamily f ? f.Source : "";
                size.Text = editor.Selection.GetPropertyValue(TextElement.FontSizeProperty) is double s ? Number(s) : "";
                displayedFamily = family.Text; displayedSize = size.Text;
            }
            finally { updatingFormat = false; }
        };
        // The button is not focusable, so clicking it leaves focus and the selection in the
        // editor; the command targets the editor explicitly.
        void Command(string label, System.Windows.Input.RoutedUICommand command, string tip)
        {
            Button button = Ui.Button(label, () => { command.Execute(null, editor); editor.Focus(); }, tip);
            button.Focusable = false;
            button.MinWidth = 40;
            format.Children.Add(button);
        }
        Command("B", EditingCommands.ToggleBold, "Bold (Ctrl+B)");
        Command("I", EditingCommands.ToggleItalic, "Italic (Ctrl+I)");
        Command("U", EditingCommands.ToggleUnderline, "Underline (Ctrl+U)");
        {
            Button button = Ui.Button("Text colour", () =>
            {
                // A mixed or non-solid foreground gives null here, so the picker starts from the
                // mark's colour.
                SolidColorBrush? brush = editor.Selection.GetPropertyValue(TextElement.ForegroundProperty) as SolidColorBrush;
                string? picked = ColourPicker.Pick(window, Hex(brush?.Color ?? initial.Colour));
                if (picked != null) editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(ReadColour(picked, initial.Colour)));
                editor.Focus();
            });
            button.Focusable = false;
            format.Children.Add(button);
        }
        Command("Left", EditingCommands.AlignLeft, "Align paragraph left");
        Command("Centre", EditingCommands.AlignCenter, "Centre paragraph");
        Command("Right", EditingCommands.AlignRight, "Align paragraph right");
        Command("Bullets", EditingCommands.ToggleBullets, "Toggle bullet list");
        Command("Numbers", EditingCommands.ToggleNumbering, "Toggle numbered list");

        WrapPanel options = new() { Margin = new Thickness(0, 2, 0, 6) };
        header.Children.Add(options);
        // Adds a label and its text box to the options row in call order, so the row's layout
        // follows the order of the calls below.
        TextBox TextControl(string label, double value, string tip)
        {
            options.Children.Add(new TextBlock { Text = label, Margin = new Thickness(8, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center });
            TextBox box = new() { Text = Number(value), Width = 64, Margin = new Thickness(3), ToolTip = tip, VerticalContentAlignment = VerticalAlignment.Center };
            options.Children.Add(box);
            return box;
        }
        // Starting values are clamped so the dialog opens valid, e.g. a BoxWidth of 5000 shows
        // 4096 and a NaN padding shows 8.
        TextBox width = TextControl("Width", Dimension(initial.BoxWidth), "Text box width in image pixels (20–4096)");
        TextBox height = TextControl("Height", Dimension(initial.BoxHeight), "Text box height in image pixels (20–4096)");
        TextBox padding = TextControl("Padding", Limit(initial.TextPadding, 0, 200, 8), "Inner padding in pixels (0–200)");
        Color fillSourceColour = ReadColour(initial.Fill, Colors.Transparent);
        // Fill starts checked only when the stored fill has nonzero alpha and nonzero opacity.
        System.Windows.Controls.CheckBox background = new() { Content = "Fill", IsChecked = fillSourceColour.A > 0 && initial.FillOpacity > 0, Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center };
        options.Children.Add(background);
        // Shown as a percent, so a stored FillOpacity of 0.2 appears as 20.
        TextBox opacity = TextControl("Fill %", Limit(initial.FillOpacity * 100, 0, 100, 20), "Background opacity, 0–100 percent");
        System.Windows.Controls.CheckBox border = new() { Content = "Border", IsChecked = initial.TextBorder, Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center };
        options.Children.Add(border);
        TextBox borderWidth = TextControl("Border px", Limit(initial.Width, .5, 30, 1), "Border thickness in pixels (0.5–30)");
        // Choosing a fill colour also ticks Fill, so the pick is visible at once.
        options.Children.Add(Ui.Button("Fill colour", () => { string? picked = ColourPicker.Pick(window, fillColour); if (picked != null) { fillColour = picked; background.IsChecked = true; UpdatePreview(); } }));
        options.Children.Add(Ui.Button("Border colour", () => { string? picked = ColourPicker.Pick(window, Hex(borderColour)); if (picked != null) { borderColour = ReadColour(picked, borderColour); border.IsChecked = true; UpdatePreview(); } }));

        // Succeeds only if all five fields parse inside their ranges; otherwise it returns false
        // and leaves mark as initial. An unticked Fill is stored as fully transparent, and the
        // percent is divided by 100, e.g. 35 becomes 0.35.
        bool ReadStyle(out Mark mark)
        {
            mark = initial;
            if (!TryNumber(width.Text, 20, 4096, out double boxWidth) || !TryNumber(height.Text, 20, 4096, out double boxHeight) ||
                !TryNumber(padding.Text, 0, 200, out double pad) || !TryNumber(opacity.Text, 0, 100, out double fillOpacity) || !TryNumber(borderWidth.Text, .5, 30, out double borderPx)) return false;
            mark = initial with { BoxWidth = boxWidth, BoxHeight = boxHeight, TextPadding = pad, Fill = background.IsChecked == true ? fillColour : "#00000000",
                FillOpacity = fillOpacity / 100, TextBorder = border.IsChecked == true, Colour = borderColour, Width = borderPx };
            return true;
        }
        // Invalid input leaves the preview showing the last valid style.
        void UpdatePreview()
        {
            if (ReadStyle(out Mark style)) StyleBox(preview, editor, style);
        }
        // Each option edit restyles the preview live.
        foreach (TextBox input in new[] { width, height, padding, opacity, borderWidth }) input.TextChanged += (_, _) => UpdatePreview();
        background.Checked += (_, _) => UpdatePreview(); background.Unchecked += (_, _) => UpdatePreview();
        border.Checked += (_, _) => UpdatePreview(); border.Unchecked += (_, _) => UpdatePreview();

        Mark? result = null;
        DockPanel footer = new() { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        StackPanel buttons = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(message);
        Button cancel = Ui.Button("Cancel", () => window.DialogResult = false); cancel.IsCancel = true; buttons.Children.Add(cancel);
        Button save = Ui.Button("Apply text", () =>
        {
            // Invalid style input blocks saving and keeps the dialog open.
            if (!ReadStyle(out Mark style)) { message.Text = "Check box dimensions, padding, fill percentage and border width. Hover over a field for its allowed range."; return; }
            TextRange range = new(document.ContentStart, document.ContentEnd);
            using MemoryStream stream = new();
            // The whole document is saved, not the selection, so the size check and the stored RTF
            // cover all content.
            range.Save(stream, DataFormats.Rtf);
            if (stream.Length > MaximumRtfLength) { message.Text = "This text is too large. Reduce it to less than 2 MB of RTF."; return; }
            string plain = range.Text;
            // Strips one trailing CRLF from the plain text, e.g. "Hello\r\n" becomes "Hello".
            if (plain.EndsWith("\r\n", StringComparison.Ordinal)) plain = plain[..^2];
            // Latin-1 maps each RTF byte to one char, which ReadDocument reverses with
            // Latin1.GetBytes. The font defaults come from the document, not from the current
            // selection.
            result = style with { Text = plain, Rtf = Encoding.Latin1.GetString(stream.ToArray()), FontFamily = document.FontFamily.Source, FontSize = document.FontSize };
            window.DialogResult = true;
        });
        Ui.Primary(save);
        buttons.Children.Add(save);

        ScrollViewer previewScroller = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(18), Background = Ui.CanvasBrush, Content = preview };
        root.Children.Add(previewScroller);
        window.Content = root;
        // The handlers fire only on change, so the first styling is applied here before the window
        // shows.
        UpdatePreview();
        // Paste is restricted to RTF, falling back to Unicode text; any other clipboard format is
        // cancelled.
        DataObject.AddPastingHandler(editor, (_, e) =>
        {
            if (e.DataObject.GetDataPresent(DataFormats.Rtf)) e.FormatToApply = DataFormats.Rtf;
            else if (e.DataObject.GetDataPresent(DataFormats.UnicodeText)) e.FormatToApply = DataFormats.UnicodeText;
            else e.CancelCommand();
        });
        window.Loaded += (_, _) => { editor.Focus(); editor.CaretPosition = document.ContentEnd; };
        // result is set only by Apply, which is also the only path that sets DialogResult to true.
        return window.ShowDialog() == true ? result : null;
    }

    /// <summary>Draws rich text clipped to the same fixed rectangle used by the text tool. Visuals are cached per mark.</summary>
    public static void Draw(System.Windows.Media.DrawingContext dc, Mark mark)
    {
        // Cache factory: the Border never joins a visual tree, so Measure, Arrange and
        // UpdateLayout force layout at the box size before VisualBrush renders it.
        if (mark == null) throw new ArgumentNullException(nameof(mark));
        Border visual = visuals.GetValue(mark, value =>
        {
            RichTextBox text = MakeTextBox(ReadDocument(value, out _), false);
            Border box = new() { Child = text };
            StyleBox(box, text, value);
            box.Measure(new Size(box.Width, box.Height));
            box.Arrange(new Rect(0, 0, box.Width, box.Height));
            box.UpdateLayout();
            return box;
        });
        // Drawn at the mark's X and Y with the box's size. Because Stretch.Fill targets exactly
        // that size, the brush maps 1:1, and the clip removes any overflow.
        Rect bounds = new(mark.X, mark.Y, visual.Width, visual.Height);
        dc.PushClip(new RectangleGeometry(bounds));
        dc.DrawRectangle(new VisualBrush(visual) { Stretch = Stretch.Fill, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, bounds);
        dc.Pop();
    }

    /// <summary>
    /// Scrollbars are disabled and ClipToBounds is set, so overflowing text is cut off rather than
    /// scrolled. Only the editable instance can take focus.
    /// </summary>
    static RichTextBox MakeTextBox(FlowDocument document, bool editable) => new()
    {
        Document = document,
        IsReadOnly = !editable,
        IsReadOnlyCaretVisible = false,
        IsDocumentEnabled = false,
        Focusable = editable,
        AcceptsTab = true,
        Background = Brushes.Transparent,
        Foreground = Brushes.Black,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(0),
        Margin = new Thickness(0),
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalContentAlignment = VerticalAlignment.Top,
        ClipToBounds = true,
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>
    /// Document-level font, size and colour act as defaults for runs the RTF leaves unset. An
    /// infinite ColumnWidth keeps a single column across the box.
    /// </summary>
    internal static FlowDocument ReadDocument(Mark mark, out bool recovered)
    {
        recovered = false;
        FlowDocument document = new()
        {
            FontFamily = new FontFamily(string.IsNullOrWhiteSpace(mark.FontFamily) ? "Segoe UI" : mark.FontFamily),
            FontSize = Limit(mark.FontSize, 6, 300, 24),
            Foreground = new SolidColorBrush(mark.Colour),
            ColumnWidth = double.PositiveInfinity,
            PagePadding = new Thickness(Limit(mark.TextPadding, 0, 200, 8))
        };
        if (!string.IsNullOrEmpty(mark.Rtf))
        {
            try
            {
                // Over-length data, or text not starting with "{\rtf" after leading whitespace, is
                // thrown into the same catch so it takes the recovery path.
                if (mark.Rtf.Length > MaximumRtfLength || !mark.Rtf.TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal)) throw new InvalidDataException("Unsupported rich text data.");
                using MemoryStream stream = new(Encoding.Latin1.GetBytes(mark.Rtf));
                new TextRange(document.ContentStart, document.ContentEnd).Load(stream, DataFormats.Rtf);
                return document;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException or IOException or System.Runtime.InteropServices.COMException)
            {
                recovered = true;
                document.Blocks.Clear();
            }
        }
        // Also the path for an empty Rtf, where recovered stays false. A null Text gives an empty
        // paragraph, and the zero margin removes default paragraph spacing.
        document.Blocks.Add(new Paragraph(new Run(mark.Text ?? "")) { Margin = new Thickness(0) });
        return document;
    }

    /// <summary>
    /// Shared by the preview and Draw so both get identical geometry. The brush opacity multiplies
    /// with the fill colour's own alpha.
    /// </summary>
    static void StyleBox(Border box, RichTextBox text, Mark mark)
    {
        box.Width = Dimension(mark.BoxWidth);
        box.Height = Dimension(mark.BoxHeight);
        box.ClipToBounds = true;
        Color fill = ReadColour(mark.Fill, Colors.Transparent);
        box.Background = new SolidColorBrush(fill) { Opacity = Limit(mark.FillOpacity, 0, 1, .20) };
        box.BorderBrush = new SolidColorBrush(mark.Colour);
        // The mark's Width is used as the border thickness, and it is 0 when the border is off. A
        // border takes space inside the fixed box, shrinking the text area.
        box.BorderThickness = new Thickness(mark.TextBorder ? Limit(mark.Width, .5, 30, 1) : 0);
        text.Document.PagePadding = new Thickness(Limit(mark.TextPadding, 0, 200, 8));
        text.Document.ColumnWidth = double.PositiveInfinity;
    }

    /// <summary>
    /// Clamps to 20–4096, with 300 for NaN or infinity.
    /// </summary>
    static double Dimension(double value) => Limit(value, 20, 4096, 300);
    /// <summary>
    /// Non-finite values take the fallback, others are clamped, e.g. Limit(250, 0, 200, 8) gives
    /// 200.
    /// </summary>
    static double Limit(double value, double min, double max, double fallback) => !double.IsFinite(value) ? fallback : Math.Clamp(value, min, max);
    /// <summary>
    /// Parses in the current culture and rejects NaN, parsed infinities and any value outside [min,
    /// max], inclusive.
    /// </summary>
    static bool TryNumber(string? text, double min, double max, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value) && value >= min && value <= max;
    /// <summary>
    /// At most two decimals in the current culture, e.g. 14 gives "14" and 12.5 gives "12.5".
    /// </summary>
    static string Number(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);
    /// <summary>
    /// Drops alpha, giving "#RRGGBB".
    /// </summary>
    static string Hex(Color colour) => $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}";
    /// <summary>
    /// Accepts anything ColorConverter parses, such as named colours or hex; the caught exceptions
    /// fall back.
    /// </summary>
    internal static Color ReadColour(string? value, Color fallback) { try { return ColorConverter.ConvertFromString(value) as Color? ?? fallback; } catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException) { return fallback; } }
}
