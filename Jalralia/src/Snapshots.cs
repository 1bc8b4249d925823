/*
 * Builds the colour palettes offered to the user, in order: a fixed set of built-ins, then valid
 * custom palettes read from the store's settings, then a "Recent" palette made from recently used
 * colours. Colours returns the active palette's colour list and falls back to the first built-in
 * when the active name matches nothing. PaletteManagerWindow edits its own copies of the custom
 * palettes, and only its Apply step writes them back through Palettes.Apply, which saves the store
 * and restores the previous settings if saving throws. Remember keeps the recent-colour list,
 * newest first, and saves after every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Jalralia.Core;

namespace Jalralia
{
    /// <summary>
    /// Record equality compares the Marks array by reference, so two snapshots with equal but
    /// separate mark arrays are not equal.
    /// </summary>
    public sealed record Snapshot(BitmapSource Image, Mark[] Marks);

    /// <summary>
    /// Name is the key for every lookup and for ActivePalette; ToString returns DisplayName when it
    /// is set and Name otherwise, and that text is what the palette list shows.
    /// </summary>
    public sealed class ColourPalette
    {
        public string Name { get; set; } = "Custom";
        /// <summary>Built-in display label only; never persisted.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// The property accepts any strings; hex filtering and upper-casing happen only where
        /// palettes are loaded from settings.
        /// </summary>
        public List<string> Colours { get; set; } = [];
        public override string ToString() => string.IsNullOrEmpty(DisplayName) ? Name : DisplayName;
    }

    public static class Palettes
    {
        /// <summary>
        /// Only the "Jalralia Electric" built-in gets the shorter label "Electric", while Name
        /// keeps the full string for matching against ActivePalette.
        /// </summary>
        private static ColourPalette Make(string name, params string[] colours) =>
            new()
            {
                Name = name,
                Colours = colours.ToList(),
                DisplayName = name == "Jalralia Electric" ? "Electric" : name
            };

        /// <summary>
        /// Returns a new list on each call, so All can append to it and the window can keep its own
        /// copy without shared state. Standard comes first because Colours falls back to index 0.
        /// </summary>
        internal static List<ColourPalette> Builtins() => new()
        {
            Make("Standard", "#EF4444", "#F97316", "#FACC15", "#22C55E", "#06B6D4",
                 "#3B82F6", "#8B5CF6", "#EC4899", "#FFFFFF", "#111827"),
            Make("Jalralia Electric", "#0B1634", "#1265DB", "#008AA6", "#FFFFFF", "#F3F7FD"),
            Make("Pastel", "#FCA5A5", "#FDBA74", "#FDE68A", "#86EFAC", "#A5F3FC",
                 "#93C5FD", "#C4B5FD", "#F9A8D4", "#F8FAFC", "#94A3B8"),
            Make("Accessible", "#D55E00", "#E69F00", "#F0E442", "#009E73",
                 "#56B4E9", "#0072B2", "#CC79A7", "#FFFFFF", "#000000"),
            Make("Monochrome", "#000000", "#1F2937", "#4B5563", "#6B7280",
                 "#9CA3AF", "#D1D5DB", "#E5E7EB", "#FFFFFF")
        };

        public static IReadOnlyList<ColourPalette> All(Store store)
        {
            var result = Builtins();
            // A custom palette is skipped when it is null, blank, longer than 60 characters, named
            // "Recent", or its name is already taken case-insensitively. For example, a custom
            // "standard" is dropped, and of two entries named "Mine" only the first is kept.
            foreach (var palette in store.Settings.CustomPalettes ?? [])
            {
                if (palette is null || string.IsNullOrWhiteSpace(palette.Name)
                    || palette.Name.Length > 60 || palette.Name.Equals("Recent", StringComparison.OrdinalIgnoreCase)
                    || result.Any(p => string.Equals(p.Name, palette.Name, StringComparison.OrdinalIgnoreCase))) continue;
                // Builds a copy, so the filtering never changes the stored settings: non-hex
                // entries are dropped, the rest are upper-cased, and at most 256 are kept.
                result.Add(new ColourPalette
                {
                    Name = palette.Name,
                    Colours = (palette.Colours ?? [])
                        .Where(c => ProjectFiles.IsHex(c)).Select(c => c.ToUpperInvariant()).Take(256).ToList()
                });
            }
            // Distinct runs after upper-casing, so "#abcdef" and "#ABCDEF" collapse into one
            // entry; at most 20 are kept.
            var recent = (store.Settings.RecentColours ?? [])
                .Where(c => ProjectFiles.IsHex(c)).Select(c => c.ToUpperInvariant()).Distinct().Take(20).ToArray();
            // Recent is added last and only when it has colours, so it is never the index-0
            // fallback.
            if (recent.Length > 0 && !result.Any(p => p.Name.Equals("Recent", StringComparison.OrdinalIgnoreCase)))
                result.Add(Make("Recent", recent));
            return result;
        }

        /// <summary>
        /// ActivePalette is matched case-insensitively against Name, not DisplayName, so "jalralia
        /// electric" selects that palette but "Electric" does not. A null or unknown name yields
        /// Standard's colours, and all[0] always exists because Builtins is never empty.
        /// </summary>
        public static IReadOnlyList<string> Colours(Store store)
        {
            var all = All(store);
            return (all.FirstOrDefault(p => string.Equals(p.Name, store.Settings.ActivePalette, StringComparison.OrdinalIgnoreCase))
                    ?? all[0]).Colours;
        }

        /// <summary>
        /// Performs no name or colour checks itself; the window enforces those rules before
        /// calling.
        /// </summary>
        internal static void Apply(Store store, IEnumerable<ColourPalette> staged, string active)
        {
            // Each palette and its colour list is copied, so later edits to the window's objects
            // cannot alter the saved settings. DisplayName is not copied.
            var prepared = staged.Select(p => new ColourPalette { Name = p.Name, Colours = p.Colours.ToList() }).ToList();
            var oldPalettes = store.Settings.CustomPalettes;
            var oldActive = store.Settings.ActivePalette;
            // Both settings are swapped before Save. If Save throws, both old values are put back
            // so the in-memory settings match what was last saved, and the exception is rethrown
            // to the caller.
            try
            {
                store.Settings.CustomPalettes = prepared;
                store.Settings.ActivePalette = active;
                store.Save();
            }
            catch
            {
                store.Settings.CustomPalettes = oldPalettes;
                store.Settings.ActivePalette = oldActive;
                throw;
            }
        }

        /// <summary>
        /// Input that is not valid hex is ignored. Otherwise the colour moves to the front: with
        /// the list [#111111, #222222], remembering "#222222" gives [#222222, #111111].
        /// </summary>
        public static void Remember(Store store, string colour)
        {
            if (!ProjectFiles.IsHex(colour)) return;
            colour = colour.ToUpperInvariant();
            store.Settings.RecentColours ??= [];
            // The match is case-insensitive, so an older lower-case copy is removed rather than
            // duplicated.
            store.Settings.RecentColours.RemoveAll(c => string.Equals(c, colour, StringComparison.OrdinalIgnoreCase));
            store.Settings.RecentColours.Insert(0, colour);
            // Trimming after the insert drops the oldest entry once the list passes 20.
            store.Settings.RecentColours = store.Settings.RecentColours.Take(20).ToList();
            store.Save();
        }
    }

    public sealed class PaletteManagerWindow : Window
    {
        private readonly Store store;
        /// <summary>
        /// custom holds the editable working copies. builtins is a fresh list used only for display
        /// and for name clashes.
        /// </summary>
        private readonly List<ColourPalette> custom, builtins;
        private readonly ListBox palettes = new() { MinWidth = 180, Background = Ui.Panel, Foreground = Ui.Ink, BorderBrush = Ui.Line };
        private readonly ListBox colours = new() { Background = Ui.Panel, Foreground = Ui.Ink, BorderBrush = Ui.Line };
        /// <summary>
        /// Every button made through EditButton is enabled only while a custom palette is selected.
        /// New and Duplicate use Ui.Button directly, so they stay available.
        /// </summary>
        private readonly List<Button> editButtons = [];
        private readonly TextBlock status = Ui.Caption("");
        private ColourPalette? Selected => (palettes.SelectedItem as ListBoxItem)?.Tag as ColourPalette;
        /// <summary>
        /// Contains uses reference equality here because ColourPalette does not override Equals, so
        /// a built-in is never editable even if a custom palette has the same name.
        /// </summary>
        private bool Editable => Selected is not null && custom.Contains(Selected);

        public PaletteManagerWindow(Window owner, Store store)
        {
            this.store = store;
            builtins = Palettes.Builtins();
            custom = [];
            // Applies the same filters as Palettes.All, and also stops at 100 palettes to match
            // the limit in Create and Duplicate.
            foreach (var palette in store.Settings.CustomPalettes ?? [])
            {
                if (palette is null || string.IsNullOrWhiteSpace(palette.Name) || palette.Name.Length > 60
                    || palette.Name.Equals("Recent", StringComparison.OrdinalIgnoreCase)
                    || builtins.Concat(custom).Any(c => c.Name.Equals(palette.Name, StringComparison.OrdinalIgnoreCase))) continue;
                custom.Add(new() { Name = palette.Name, Colours = (palette.Colours ?? []).Where(c => ProjectFiles.IsHex(c)).Select(c => c.ToUpperInvariant()).Take(256).ToList() });
                if (custom.Count >= 100) break;
            }
            Owner = owner; Title = "Colour palettes"; Width = 850; Height = 600; MinWidth = 700; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; Ui.Theme(this);
            var root = new DockPanel { Margin = new(18) };
            var header = new StackPanel();
            header.Children.Add(Ui.Label("Make your colours easy to reach", 22));
            header.Children.Add(Ui.Caption("Choose a palette, or create a custom set. Duplicate a built-in palette to edit it."));
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // Cancel closes the dialog with DialogResult false, so the working copies are
            // discarded. IsCancel binds Escape, and IsDefault on Apply binds Enter.
            var cancel = Ui.Button("Cancel", () => DialogResult = false); cancel.IsCancel = true; actions.Children.Add(cancel);
            var apply = Ui.Button("Apply", Apply); Ui.Primary(apply); apply.IsDefault = true; actions.Children.Add(apply);
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            var grid = new Grid { Margin = new(4, 12, 4, 10) };
            grid.ColumnDefinitions.Add(new() { Width = new(220) });
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var left = new DockPanel { Margin = new(0, 0, 12, 0) };
            var leftButtons = new WrapPanel();
            leftButtons.Children.Add(Ui.Button("New", Create));
            leftButtons.Children.Add(Ui.Button("Duplicate", Duplicate));
            leftButtons.Children.Add(EditButton("Rename", Rename));
            // Refresh reads Selected before clearing the list, so it looks up the deleted
            // palette's name, finds no match, and selects the first item.
            leftButtons.Children.Add(EditButton("Delete", () => { if (Selected is { } p) { custom.Remove(p); Refresh(); } }));
            leftButtons.Children.Add(EditButton("↑", () => MovePalette(-1)));
            leftButtons.Children.Add(EditButton("↓", () => MovePalette(1)));
            DockPanel.SetDock(leftButtons, Dock.Bottom); left.Children.Add(leftButtons); left.Children.Add(palettes);
            grid.Children.Add(left);
            var right = new DockPanel(); Grid.SetColumn(right, 1);
            var colourButtons = new WrapPanel();
            colourButtons.Children.Add(EditButton("Add colour", AddColour));
            colourButtons.Children.Add(EditButton("Edit", EditColour));
            colourButtons.Children.Add(EditButton("Remove", RemoveColour));
            colourButtons.Children.Add(EditButton("↑", () => MoveColour(-1)));
            colourButtons.Children.Add(EditButton("↓", () => MoveColour(1)));
            DockPanel.SetDock(colourButtons, Dock.Bottom); right.Children.Add(colourButtons);
            DockPanel.SetDock(status, Dock.Bottom); right.Children.Add(status); right.Children.Add(colours);
            grid.Children.Add(right); root.Children.Add(grid); Content = root;
            // Clearing the items in Refresh also fires this handler, so the colour list is rebuilt
            // more than once per Refresh.
            palettes.SelectionChanged += (_, _) => RefreshColours();
            colours.MouseDoubleClick += (_, _) => { if (Editable) EditColour(); };
            Refresh(store.Settings.ActivePalette);
        }

        private Button EditButton(string text, Action action) { var b = Ui.Button(text, action); editButtons.Add(b); return b; }
        /// <summary>
        /// The name must be captured before Items.Clear, because clearing drops the selection.
        /// Matching here is exact and case-sensitive, unlike the rest of the file.
        /// </summary>
        private void Refresh(string? name = null)
        {
            name ??= Selected?.Name;
            palettes.Items.Clear();
            foreach (var palette in builtins.Concat(custom))
                palettes.Items.Add(new ListBoxItem { Content = palette.ToString(), Tag = palette, Padding = new(8) });
            palettes.SelectedItem = palettes.Items.Cast<ListBoxItem>().FirstOrDefault(i => ((ColourPalette)i.Tag!).Name == name)
                                    ?? palettes.Items.Cast<ListBoxItem>().FirstOrDefault();
            RefreshColours();
        }

        private void RefreshColours()
        {
            colours.Items.Clear();
            if (Selected is { } selected)
                foreach (var hex in selected.Colours)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    // ColorConverter throws on strings it cannot parse; the colours loaded from
                    // settings have already passed IsHex.
                    row.Children.Add(new Border { Width = 40, Height = 28, CornerRadius = new(4), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)), BorderBrush = Ui.Line, BorderThickness = new(1), Margin = new(0, 0, 12, 0) });
                    row.Children.Add(new TextBlock { Text = hex.ToUpperInvariant(), VerticalAlignment = VerticalAlignment.Center });
                    colours.Items.Add(new ListBoxItem { Content = row, Tag = hex, Padding = new(8) });
                }
            // The enabled state and the status text are recomputed after every selection change.
            foreach (var button in editButtons) button.IsEnabled = Editable;
            status.Text = Editable ? "Custom palette · use ↑ / ↓ to change order." : "Built-in palette · duplicate to customise.";
        }

        /// <summary>
        /// A null return means the prompt was cancelled, and callers then return silently. An
        /// invalid name throws instead. When renaming, the selected palette is excluded from the
        /// clash check, so keeping the name or changing only its case is accepted.
        /// </summary>
        private string? AskName(string title, string initial, bool renaming = false)
        {
            var value = Ui.Ask(this, title, "Palette name (up to 60 characters)", initial)?.Trim();
            if (value is null) return null;
            if (string.IsNullOrEmpty(value) || value.Length > 60 || value.Contains('\n') || value.Contains('\r')
                || value.Equals("Recent", StringComparison.OrdinalIgnoreCase)
                || builtins.Concat(custom).Any(p => (!renaming || p != Selected)
                    && p.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Choose a unique palette name of 1–60 characters.");
            return value;
        }
        private void Create()
        {
            if (custom.Count >= 100) throw new InvalidOperationException("You can create up to 100 palettes.");
            if (AskName("New palette", Unique("My palette")) is not { } name) return;
            custom.Add(new() { Name = name }); Refresh(name);
        }
        /// <summary>
        /// Appends a counter starting at 2, case-insensitively: if "My palette" and "My palette 2"
        /// exist, the result is "My palette 3".
        /// </summary>
        private string Unique(string seed)
        {
            var name = seed; int n = 2;
            while (builtins.Concat(custom).Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) name = $"{seed} {n++}";
            return name;
        }
        private void Duplicate()
        {
            if (Selected is not { } source) return;
            if (custom.Count >= 100) throw new InvalidOperationException("You can create up to 100 palettes.");
            // Names over 45 characters fall back to "Palette copy", so a 45-character name becomes
            // 50 characters plus the counter, within the 60-character limit. Duplicating a
            // built-in is the only way to get an editable version of it.
            var name = Unique(source.Name.Length > 45 ? "Palette copy" : source.Name + " copy");
            custom.Add(new() { Name = name, Colours = source.Colours.ToList() }); Refresh(name);
        }
        private void Rename()
        {
            if (!Editable || Selected is not { } p) return;
            // Renames the working copy in place; settings are unchanged until Apply.
            if (AskName("Rename palette", p.Name, true) is { } name) { p.Name = name; Refresh(name); }
        }
        private void MovePalette(int delta)
        {
            // Only custom palettes are reordered, and built-ins always stay listed first. A move
            // past either end does nothing.
            if (!Editable || Selected is not { } p) return; var i = custom.IndexOf(p); var n = i + delta;
            if (n < 0 || n >= custom.Count) return; custom.RemoveAt(i); custom.Insert(n, p); Refresh(p.Name);
        }
        private void AddColour()
        {
            if (!Editable || Selected is not { } p) return;
            // The 256 limit matches the Take(256) applied when palettes are loaded.
            if (p.Colours.Count >= 256) throw new InvalidOperationException("A palette can contain up to 256 colours.");
            // The new colour is appended and then selected so it stays in view.
            if (ColourPicker.Pick(this, "#EF4444") is { } c) { p.Colours.Add(c); RefreshColours(); colours.SelectedIndex = p.Colours.Count - 1; }
        }
        private void EditColour()
        {
            if (!Editable || Selected is not { } p || colours.SelectedIndex < 0) return; var i = colours.SelectedIndex;
            if (ColourPicker.Pick(this, p.Colours[i]) is { } c) { p.Colours[i] = c; RefreshColours(); colours.SelectedIndex = i; }
        }
        private void RemoveColour()
        {
            // The selection stays at the same index, or moves to the new last item. Removing the
            // only colour gives Math.Min(0, -1) = -1, which clears the selection.
            if (!Editable || Selected is not { } p || colours.SelectedIndex < 0) return; var i = colours.SelectedIndex; p.Colours.RemoveAt(i); RefreshColours(); colours.SelectedIndex = Math.Min(i, p.Colours.Count - 1);
        }
        private void MoveColour(int delta)
        {
            if (!Editable || Selected is not { } p) return; var i = colours.SelectedIndex; var n = i + delta;
            // Swaps the colour with its neighbour, and the selection follows the moved colour.
            if (i < 0 || n < 0 || n >= p.Colours.Count) return; (p.Colours[i], p.Colours[n]) = (p.Colours[n], p.Colours[i]); RefreshColours(); colours.SelectedIndex = n;
        }
        /// <summary>
        /// The highlighted palette becomes active, whether built-in or custom, with Standard used
        /// when nothing is selected. If Palettes.Apply throws, DialogResult is never set, so the
        /// window stays open with the edits intact.
        /// </summary>
        private void Apply()
        {
            var active = Selected?.Name ?? "Standard";
            Palettes.Apply(store, custom, active);
            DialogResult = true;
        }
    }
}
