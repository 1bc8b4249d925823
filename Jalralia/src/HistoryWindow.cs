/*
 * Two WPF windows for captures kept on disk. HistoryWindow reads entries from HistoryStore,
 * filters them by search text and date range, and rebuilds its list on activation, on search or
 * filter changes, and after settings change. Its retention and toggle controls write into
 * store.Settings and save before pruning or refreshing. Buttons that act on one capture are
 * enabled only while a row is selected, and reopening loads the snapshot and hands it to the open
 * callback. PreviewWindow offers edit, copy, save and discard for a fresh capture, and asks before
 * closing without an action, deleting the pending history entry if confirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Jalralia;

public sealed class HistoryWindow:Window
{
    /// <summary>
    /// The open callback receives the entry id together with the snapshot loaded for it.
    /// </summary>
    readonly Store store;readonly HistoryStore history;readonly Action<string,Snapshot> open;
    readonly TextBox search=new()
    {
        Margin=new Thickness(5),
        ToolTip="Search capture titles or dates"
    };
    readonly ListBox list=new()
    {
        Background=Ui.SurfaceBase,
        Foreground=Ui.Ink,
        BorderThickness=new Thickness(0),
        HorizontalContentAlignment=HorizontalAlignment.Stretch
    };
    readonly TextBlock summary=Ui.Caption("");
    readonly ComboBox filter=new(){Margin=new Thickness(5),Width=140};
    readonly ComboBox limit=new(){Width=100,Margin=new Thickness(5)};
    readonly ComboBox days=new(){Width=100,Margin=new Thickness(5)};
    /// <summary>
    /// Filled by SelectedButton; their IsEnabled follows whether a row is selected, set both on
    /// SelectionChanged and at the end of Refresh.
    /// </summary>
    readonly List<Button> selectionButtons=[];
    readonly CheckBox enabled;

    /// <summary>
    /// Reads the HistoryEntry that Refresh stores in each item's Tag; null when no row is selected.
    /// </summary>
    HistoryEntry? Selected=>(list.SelectedItem as ListBoxItem)?.Tag as HistoryEntry;

    public HistoryWindow(Store store,HistoryStore history,Action<string,Snapshot> open)
    {
        this.store=store;this.history=history;this.open=open;
        Title="Capture history";Width=900;Height=690;MinWidth=720;MinHeight=520;
        WindowStartupLocation=WindowStartupLocation.CenterScreen;
        Ui.Theme(this);
        DockPanel root=new(){Margin=new Thickness(18)};
        StackPanel top=new();
        top.Children.Add(Ui.Label("Capture history",24));
        top.Children.Add(Ui.Caption("History keeps original pixels and editable annotations on this computer. Exported images show the visible edits."));
        enabled=new()
        {
            Content="Keep capture history on this computer",
            IsChecked=history.Enabled,
            Foreground=Ui.Ink,
            Margin=new Thickness(5,10,5,12)
        };
        // Turning history on saves the setting, prunes and refreshes; turning it off only saves
        // and refreshes, so existing entries stay listed, as the summary text says.
        enabled.Checked+=(_,_)=>{store.Settings.HistoryEnabled=true;store.Save();history.Prune();Refresh();};
        enabled.Unchecked+=(_,_)=>{store.Settings.HistoryEnabled=false;store.Save();Refresh();};
        top.Children.Add(enabled);
        WrapPanel retention=new(){VerticalAlignment=VerticalAlignment.Center};
        retention.Children.Add(Ui.Label("Keep up to",13));
        // The current limit is appended so a non-preset value still appears and can be selected;
        // Distinct drops it when it is already a preset, and OrderBy sorts. A limit of 75 gives
        // 10, 25, 50, 75, 100, 250, 500, 1000.
        foreach(int value in new[]{10,25,50,100,250,500,1000}.Append(store.Settings.HistoryLimit).Distinct().OrderBy(x=>x))limit.Items.Add(value);
        limit.SelectedItem=store.Settings.HistoryLimit;
        retention.Children.Add(limit);
        retention.Children.Add(Ui.Label("captures for",13));
        // Same scheme as the limit box, with the current day count merged into the presets.
        foreach(int value in new[]{1,7,14,30,60,90,180,365}.Append(store.Settings.HistoryDays).Distinct().OrderBy(x=>x))days.Items.Add(value);
        days.SelectedItem=store.Settings.HistoryDays;
        retention.Children.Add(days);
        retention.Children.Add(Ui.Label("days",13));
        retention.Children.Add(Ui.Button("Apply retention",()=>{
            // The casts rely on each box holding a selection, which the constructor ensures by
            // adding the current value to its items.
            store.Settings.HistoryLimit=(int)limit.SelectedItem;store.Settings.HistoryDays=(int)days.SelectedItem;
            store.Save();history.Prune();Refresh();}));
        top.Children.Add(retention);
        Grid filters=new();
        filters.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});
        filters.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        filters.Children.Add(search);
        filter.Items.Add("All captures");filter.Items.Add("Today");filter.Items.Add("Last 7 days");filter.Items.Add("Last 30 days");
        filter.SelectedIndex=0;Grid.SetColumn(filter,1);filters.Children.Add(filter);
        top.Children.Add(filters);
        top.Children.Add(summary);
        DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
        WrapPanel actions=new(){HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};
        actions.Children.Add(SelectedButton("Reopen",Reopen));
        // The loaded snapshot is rendered first, so the copied image carries the visible
        // annotations rather than only the original pixels.
        actions.Children.Add(SelectedButton("Copy image",()=>{if(Selected is not null)Images.Copy(AnnotationRenderer.Render(history.Load(Selected.Id)),store);}));
        actions.Children.Add(SelectedButton("Save image…",()=>{if(Selected is not null)Images.Save(this,AnnotationRenderer.Render(history.Load(Selected.Id)),store);}));
        actions.Children.Add(SelectedButton("Delete",()=>{if(Selected is not null&&Dialogs.Confirm(this,"Delete capture?","Remove this capture and its editable project from history?","Delete")){history.Delete(Selected.Id);Refresh();}}));
        actions.Children.Add(Ui.Button("Clear history",()=>{if(Dialogs.Confirm(this,"Clear capture history?","Permanently remove every capture and editable project in history?","Clear history")){history.Clear();Refresh();}}));
        // IsCancel lets Escape trigger this button and close the window.
        Button close=Ui.Button("Close",Close);close.IsCancel=true;actions.Children.Add(close);
        DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        root.Children.Add(list);
        Content=root;
        Activated+=(_,_)=>Refresh();search.TextChanged+=(_,_)=>Refresh();filter.SelectionChanged+=(_,_)=>Refresh();
        list.SelectionChanged+=(_,_)=>{foreach(Button button in selectionButtons)button.IsEnabled=Selected is not null;};
        // FindItem checks that the double-click landed inside a row, so double-clicking empty list
        // space or the scrollbar does not reopen an earlier selection.
        list.MouseDoubleClick+=(_,e)=>{if(Selected is not null&&e.OriginalSource is DependencyObject element&&FindItem(element)is not null)try{Reopen();}catch(Exception x){Ui.Error(x);}};
        list.KeyDown+=(_,e)=>{if(e.Key==Key.Enter&&Selected is not null)try{Reopen();e.Handled=true;}catch(Exception x){Ui.Error(x);}};
        Refresh();
    }

    /// <summary>
    /// Walks up from the clicked element to the first ListBoxItem. Content elements such as a Run
    /// are not Visuals, so the logical parent is used for them.
    /// </summary>
    static ListBoxItem? FindItem(DependencyObject? element)
    {
        while(element is not null)
        {
            if(element is ListBoxItem item)return item;
            element=element is Visual?VisualTreeHelper.GetParent(element):LogicalTreeHelper.GetParent(element);
        }
        return null;
    }

    /// <summary>
    /// Starts disabled because no row is selected when the window is built.
    /// </summary>
    Button SelectedButton(string text,Action action)
    {
        Button button=Ui.Button(text,action);button.IsEnabled=false;selectionButtons.Add(button);return button;
    }

    void Reopen()
    {
        // Load runs before the callback; the double-click and Enter handlers catch its exceptions
        // and show them with Ui.Error.
        if(Selected is not null){Snapshot snapshot=history.Load(Selected.Id);open(Selected.Id,snapshot);}
    }

    void Refresh()
    {
        // The selected id is kept before the list is cleared, and the matching new item is
        // selected again further down.
        string? selectedId=Selected?.Id;
        list.Items.Clear();
        IReadOnlyList<HistoryEntry> allEntries=history.List();
        string query=search.Text.Trim();
        DateTime now=DateTime.Now;
        foreach(HistoryEntry entry in allEntries)
        {
            // Local time is used so the date filters and the searchable text match the date shown
            // in the row.
            DateTime local=entry.Created.ToLocalTime();
            // A query matches either the title or the short date-time string shown in the row,
            // ignoring case.
            if(query.Length>0&&!entry.Title.Contains(query,StringComparison.OrdinalIgnoreCase)&&!local.ToString("g").Contains(query,StringComparison.OrdinalIgnoreCase))continue;
            // Today compares calendar dates, while the next two filters are rolling windows from
            // now. At 10:00, Last 7 days keeps entries from 10:00 seven days earlier onward.
            if(filter.SelectedIndex==1&&local.Date!=now.Date)continue;
            if(filter.SelectedIndex==2&&local<now.AddDays(-7))continue;
            if(filter.SelectedIndex==3&&local<now.AddDays(-30))continue;
            Grid row=new(){Margin=new Thickness(4)};
            row.ColumnDefinitions.Add(new(){Width=new GridLength(180)});
            row.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});
            Image image=new(){Width=168,Height=105,Stretch=Stretch.Uniform,Margin=new Thickness(0,0,12,0)};
            // A thumbnail that fails with one of these exceptions leaves the image blank but keeps
            // the row; other exceptions propagate.
            try{image.Source=Images.Load(entry.ThumbnailPath);}catch(Exception x) when(x is IOException or InvalidOperationException or NotSupportedException or UnauthorizedAccessException){}
            row.Children.Add(new Border
            {
                Background=Ui.CanvasBrush,
                CornerRadius=new CornerRadius(7),
                Child=image,
                Margin=new Thickness(0,0,12,0)
            });
            StackPanel details=new(){VerticalAlignment=VerticalAlignment.Center};
            details.Children.Add(Ui.Label(entry.Title,16));
            details.Children.Add(Ui.Caption($"{local:g}  ·  {entry.Width} × {entry.Height}"));
            details.Children.Add(Ui.Caption("Editable project"));
            Grid.SetColumn(details,1);row.Children.Add(details);
            ListBoxItem item=new(){Content=Ui.Card(row,new Thickness(0,4,0,4)),Tag=entry,Padding=new Thickness(0)};
            list.Items.Add(item);
            if(entry.Id==selectedId)list.SelectedItem=item;
        }
        // Shows filtered against total, for example "3 of 20 captures" when the search hides 17.
        summary.Text=(history.Enabled?"History is on.":"History is off. Existing captures stay here until deleted.")+"  "+
            list.Items.Count+" of "+allEntries.Count+" captures";
        // Updates the button state once after the rebuild, since the previous selection may no
        // longer be listed.
        foreach(Button button in selectionButtons)button.IsEnabled=Selected is not null;
    }

    /// <summary>
    /// Called after Preferences are saved, which can change history on or off, its limit and its
    /// days. Turning the toggle on here runs its handler, which prunes just as a click does.
    /// </summary>
    public void ApplyPreferences()
    {
        // Changing IsChecked fires the Checked or Unchecked handler, which saves the store again;
        // if the value is unchanged, no handler runs.
        enabled.IsChecked=store.Settings.HistoryEnabled;
        Choose(limit,store.Settings.HistoryLimit);Choose(days,store.Settings.HistoryDays);
        Refresh();
    }

    /// <summary>
    /// Like the constructor, a value that is not a preset is added in order so it can be selected.
    /// </summary>
    static void Choose(ComboBox box,int value)
    {
        // The insert index is the number of existing items smaller than the value, which keeps the
        // list ascending. With 10, 25, 50, 100 and value 75, three items are smaller, so 75 goes
        // in at index 3.
        if(!box.Items.Contains(value))box.Items.Insert(box.Items.Cast<int>().Count(x=>x<value),value);
        box.SelectedItem=value;
    }
}

public sealed class PreviewWindow:Window
{
    /// <summary>
    /// Set by every action before Close, so the Closing handler skips the discard prompt.
    /// </summary>
    bool acted;
    public PreviewWindow(BitmapSource image,Store store,Action<BitmapSource> edit,Action refresh,
        HistoryStore? history=null,string? historyId=null)
    {
        Title="Capture preview";Width=650;Height=215;MinWidth=510;MinHeight=200;ResizeMode=ResizeMode.NoResize;Topmost=true;
        Ui.Theme(this);
        // Places the window at the bottom right of the work area with a 20-pixel gap, clamped to
        // the top-left edges. On a work area from 0 to 1920 wide, Left is 1920 − 650 − 20 = 1250.
        Rect area=SystemParameters.WorkArea;Left=Math.Max(area.Left,area.Right-Width-20);Top=Math.Max(area.Top,area.Bottom-Height-20);
        DockPanel root=new(){Margin=new Thickness(16)};
        Border imagePanel=new()
        {
            Width=135,Height=115,
            Background=Ui.CanvasBrush,
            CornerRadius=new CornerRadius(9),
            Child=new Image{Source=image,Stretch=Stretch.Uniform,Margin=new Thickness(6)},
            Margin=new Thickness(0,0,16,0)
        };
        DockPanel.SetDock(imagePanel,Dock.Left);root.Children.Add(imagePanel);
        StackPanel actions=new(){VerticalAlignment=VerticalAlignment.Center};
        actions.Children.Add(Ui.Label("Screenshot ready",17));
        actions.Children.Add(Ui.Caption($"{image.PixelWidth} × {image.PixelHeight}px · unsaved"));
        WrapPanel buttons=new(){Margin=new Thickness(0,8,0,0)};
        buttons.Children.Add(Ui.Action("Arrow","Edit",()=>{edit(image);acted=true;Close();}));
        buttons.Children.Add(Ui.Action("copy","Copy",()=>{Images.Copy(image,store);acted=true;Close();}));
        // A null result means the save was cancelled, so the window stays open and acted stays
        // false.
        buttons.Children.Add(Ui.Action("save","Save",()=>{if(Images.Save(this,image,store)is not null){refresh();acted=true;Close();}},true));
        // The image is copied only after the save succeeds.
        buttons.Children.Add(Ui.Button("Copy + save",()=>{if(Images.Save(this,image,store)is not null){Images.Copy(image,store);refresh();acted=true;Close();}}));
        Button discard=Ui.Button("Discard",()=>{DeletePending();acted=true;Close();},"Discard capture");
        discard.Content=Ui.Icon("delete");discard.Width=40;discard.Padding=new Thickness(8);
        buttons.Children.Add(discard);
        actions.Children.Add(buttons);
        root.Children.Add(actions);Content=root;
        // When no action was taken, declining the prompt cancels the close. Accepting deletes the
        // pending history entry, and if that fails the error is shown and the window stays open.
        Closing+=(_,e)=>{if(!acted)if(!Dialogs.Confirm(this,"Discard this capture?","The unsaved capture will also be removed from history.","Discard")){e.Cancel=true;return;}
            else try{DeletePending();}catch(Exception x){Ui.Error(x);e.Cancel=true;}};
        // Does nothing when no history store or id was passed.
        void DeletePending(){if(historyId is not null)history?.Delete(historyId);}
    }

    /// <summary>The theme is the only setting the preview's look depends on.</summary>
    public void ApplyPreferences()=>Ui.Theme(this);
}
