using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jalralia;

/// <summary>
/// The modal colour dialog behind "Custom…", Ctrl+click on a swatch and the style, palette and
/// eraser colour buttons.
/// </summary>
public static class ColourPicker
{
    /// <summary>
    /// Starts from "#RRGGBB" or "#AARRGGBB"; the alpha of a start colour such as an empty fill
    /// ("#00000000") is dropped, and text that is neither starts from black. Returns "#RRGGBB" in
    /// capitals on OK, because palettes and recent colours accept only that form, and null on Cancel,
    /// Escape or closing the window.
    /// </summary>
    public static string? Pick(Window? owner, string initial)
    {
        var start = Read(initial) ?? Colors.Black;
        var w = new Window { Owner = owner, Title = "Choose a colour", Width = 430, Height = 400, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Theme(w);
        var root = new DockPanel { Margin = new(20) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var body = new StackPanel();
        var preview = new Border { Height = 64, CornerRadius = new(10), BorderBrush = Ui.Line, BorderThickness = new(1), Margin = new(5, 0, 5, 10) };
        body.Children.Add(preview);
        var hex = new TextBox { MaxLength = 9, Margin = new(5, 0, 5, 8), ToolTip = "#RRGGBB" };
        var sliders = new Slider[3];
        // Set while one control is updating the others, so their change events do not echo back.
        var updating = false;
        Color Current() => Color.FromRgb((byte)sliders[0].Value, (byte)sliders[1].Value, (byte)sliders[2].Value);
        void Show(bool fromHex)
        {
            updating = true;
            preview.Background = new SolidColorBrush(Current());
            // The box keeps what is being typed; it is rewritten only when a slider moved.
            if (!fromHex) hex.Text = Hex(Current());
            updating = false;
        }
        foreach (var (name, index, value) in new[] { ("Red", 0, start.R), ("Green", 1, start.G), ("Blue", 2, start.B) })
        {
            var row = new DockPanel { Margin = new(5, 3, 5, 3) };
            var number = new TextBlock { Width = 34, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(number, Dock.Right);
            row.Children.Add(number);
            row.Children.Add(new TextBlock { Text = name, Width = 52, VerticalAlignment = VerticalAlignment.Center });
            var slider = new Slider { Minimum = 0, Maximum = 255, IsSnapToTickEnabled = true, TickFrequency = 1, SmallChange = 1, LargeChange = 16, Value = value, VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Automation.AutomationProperties.SetName(slider, name);
            number.Text = value.ToString(CultureInfo.InvariantCulture);
            slider.ValueChanged += (_, _) => { number.Text = ((int)slider.Value).ToString(CultureInfo.InvariantCulture); if (!updating) Show(false); };
            row.Children.Add(slider);
            sliders[index] = slider;
            body.Children.Add(row);
        }
        body.Children.Add(Ui.Caption("Hex value"));
        body.Children.Add(hex);
        hex.TextChanged += (_, _) =>
        {
            if (updating || Read(hex.Text) is not { } typed) return;
            updating = true;
            sliders[0].Value = typed.R; sliders[1].Value = typed.G; sliders[2].Value = typed.B;
            updating = false;
            Show(true);
        };
        Show(false);
        root.Children.Add(body);
        var cancel = Ui.Button("Cancel", () => w.DialogResult = false);
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        var ok = Ui.Button("OK", () => w.DialogResult = true);
        Ui.Primary(ok);
        ok.IsDefault = true;
        actions.Children.Add(ok);
        w.Content = root;
        w.Loaded += (_, _) => { hex.Focus(); hex.SelectAll(); };
        // The sliders hold the last valid colour, so unfinished hex text is never returned.
        return w.ShowDialog() == true ? Hex(Current()) : null;
    }

    static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Reads "#RRGGBB" or "#AARRGGBB" (the leading '#' may be left out when typing); anything else
    /// gives null.
    /// </summary>
    static Color? Read(string? text)
    {
        var digits = (text ?? "").Trim().TrimStart('#');
        if (digits.Length is not (6 or 8) || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)) return null;
        return Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }
}
