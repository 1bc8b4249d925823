/*
 * Opens a modal dialog where the user reorders and hides side-toolbar tools. Edits go to a local
 * list of entries, and no setting changes until Save. The list starts with the resolved visible
 * tools in order, followed by the hidden ones. Layout rebuilds the list rows and Preview rebuilds
 * the rail mock-up. Move buttons and drag-and-drop reorder the list, and the "Select / move" entry
 * cannot be hidden, dragged or displaced.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jalralia;
using Jalralia.Core;
namespace Jalralia;
public static class ToolbarCustomisation
{
    /// <summary>
    /// Id of the pinned tool; it is compared against entry ids to lock its checkbox and block moves
    /// and drops that involve it.
    /// </summary>
    private const string SelectMove = "Select / move";
    /// <summary>
    /// Mutable row state: Visible is flipped in place by the row's checkbox, and list order is the
    /// saved toolbar order.
    /// </summary>
    private sealed class Entry
    {
        public string Id = "";
        public bool Visible;
    }
    public static void Show(Window owner, Store store)
    {
        // Height is capped at 660 and also at the work area minus 30, so on small screens the
        // dialog stays inside the usable area.
        var w = new Window
        {
            Owner = owner,
            Title = "Customise side toolbar",
            Width = 740,
            Height = Math.Min(660, SystemParameters.WorkArea.Height - 30),
            MinWidth = 590,
            MinHeight = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        Ui.Theme(w);
        var root = new DockPanel { Margin = new Thickness(18) };
        var top = new StackPanel();
        top.Children.Add(Ui.Label("Your tools, in your order", 22));
        top.Children.Add(Ui.Caption("Hide or reorder tools. Hidden tools stay in More tools; Select / move stays available."));
        var icons = new CheckBox
        {
            Content = "Icons only",
            IsChecked = store.Settings.ToolbarIconsOnly,
            Margin = new Thickness(5, 10, 5, 10)
        };
        top.Children.Add(icons);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var resolved = ToolbarLayout.Resolve(store.Settings.ToolbarTools);
        // Visible tools come first, checked and in resolved order; hidden tools follow unchecked,
        // so the user can turn them back on.
        var entries = resolved.Select(id => new Entry { Id = id, Visible = true })
            .Concat(ToolbarLayout.Hidden(resolved).Select(id => new Entry { Id = id })).ToList();
        var list = new ListBox { MinWidth = 230, Margin = new Thickness(0, 0, 16, 0), AllowDrop = true };
        var preview = new StackPanel { Margin = new Thickness(10) };
        void Preview()
        {
            preview.Children.Clear();
            preview.Children.Add(Ui.Caption("SIDE RAIL PREVIEW"));
            foreach (var e in entries.Where(x => x.Visible))
            {
                var b = Ui.Action(e.Id, e.Id, () => { });
                if (icons.IsChecked == true) b.Content = Ui.Icon(e.Id);
                preview.Children.Add(b);
            }
            preview.Children.Add(Ui.Button("More tools ▾", () => { }));
        }
        // Clears and rebuilds every row from entries, then refreshes the preview; selected
        // re-selects the row with that id after a move.
        void Layout(string? selected = null)
        {
            list.Items.Clear();
            foreach (var e in entries)
            {
                var check = new CheckBox { Content = e.Id, IsChecked = e.Visible, IsEnabled = e.Id != SelectMove, Margin = new Thickness(8) };
                check.Click += (_, _) => { e.Visible = check.IsChecked == true; Preview(); };
                var item = new ListBoxItem { Tag = e, Content = check, IsSelected = e.Id == selected };
                // Selects the row when its checkbox is pressed, so the drag handler's SelectedItem
                // is the row under the mouse.
                check.PreviewMouseLeftButtonDown += (_, _) => item.IsSelected = true;
                list.Items.Add(item);
            }
            Preview();
        }
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(210) });
        grid.Children.Add(list);
        var scroll = new ScrollViewer { Content = preview, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroll, 1); grid.Children.Add(scroll);
        root.Children.Add(grid);
        void Move(int delta)
        {
            // A target below 1 is refused, so no entry can be moved into the first slot; for
            // example, Move(-1) on index 1 gives 0 and does nothing.
            if (list.SelectedItem is not ListBoxItem item || item.Tag is not Entry e) return;
            var source = entries.IndexOf(e); var target = source + delta;
            if (e.Id == SelectMove || target < 1 || target >= entries.Count) return;
            entries.RemoveAt(source); entries.Insert(target, e); Layout(e.Id);
        }
        // Mouse-down point; a drag starts only after the pointer moves at least 8 units from it
        // with the button held.
        Point down = default;
        list.PreviewMouseLeftButtonDown += (_, e) => down = e.GetPosition(list);
        list.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || (e.GetPosition(list) - down).Length < 8 ||
                list.SelectedItem is not ListBoxItem item || item.Tag is not Entry entry || entry.Id == SelectMove) return;
            DragDrop.DoDragDrop(list, entry.Id, DragDropEffects.Move);
        };
        list.Drop += (_, e) =>
        {
            if (!e.Data.GetDataPresent(DataFormats.StringFormat)) return;
            var id = (string)e.Data.GetData(DataFormats.StringFormat)!;
            var moved = entries.FirstOrDefault(x => x.Id == id);
            var target = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem;
            // Drops on empty space or on the pinned entry are ignored.
            if (moved == null || moved.Id == SelectMove || target?.Tag is not Entry position || position.Id == SelectMove) return;
            // The index is read before removal, so a tool dragged downward lands after its target
            // and one dragged upward lands before it. For [S,A,B,C], dropping A on C gives index
            // 3, then [S,B,C], then [S,B,C,A]. Math.Min covers the index reaching Count after
            // removal.
            var index = entries.IndexOf(position);
            entries.Remove(moved); entries.Insert(Math.Min(index, entries.Count), moved); Layout(moved.Id);
        };
        icons.Click += (_, _) => Preview();
        actions.Children.Add(Ui.Button("Move up", () => Move(-1)));
        actions.Children.Add(Ui.Button("Move down", () => Move(1)));
        actions.Children.Add(Ui.Button("Restore defaults", () =>
        {
            // entries is a captured local, so this reassignment is seen by Layout, Preview, Move
            // and Drop.
            entries = ToolbarLayout.All.Select(id => new Entry { Id = id, Visible = true }).ToList(); icons.IsChecked = false; Layout();
        }));
        // Cancel only closes, and the local edits are discarded.
        actions.Children.Add(Ui.Button("Cancel", w.Close));
        actions.Children.Add(Ui.Button("Save toolbar", () =>
        {
            store.Settings.ToolbarTools = entries.Where(x => x.Visible).Select(x => x.Id).ToList();
            store.Settings.ToolbarIconsOnly = icons.IsChecked == true;
            // Every open EditorWindow re-reads the saved preferences, so the change shows without
            // reopening them.
            store.Save(); foreach (var open in Application.Current.Windows.OfType<EditorWindow>()) open.ApplyToolbarPreferences(); w.Close();
        }));
        Layout(); w.Content = root; w.ShowDialog();
    }
}
