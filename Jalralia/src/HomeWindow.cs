/*
 * Main hub of a tray-resident screenshot tool. It builds its whole layout in code, owns the
 * notification-area icon and the global capture hotkeys, and sends each new capture to the
 * clipboard, a direct save, history, a preview or the editor. Hotkeys are registered against this
 * window's handle once SourceInitialized supplies it, and WM_HOTKEY messages with ids 100 to 102
 * reach BeginCapture through WndProc. The editor, preview, history window and capture widget are
 * each held as one instance in a field that is cleared when that window closes. Closing the hub
 * only hides it; Exit closes editors and the preview first, then releases hotkeys, hook and tray
 * before shutting the application down.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using WinForms = System.Windows.Forms;
using Jalralia.Core;

namespace Jalralia;

public sealed class HomeWindow : Window
{
    /// <summary>
    /// Notification-area icon, shown from construction and disposed only in Exit; its menu and
    /// double-click handlers go through Dispatcher.Invoke so the work runs on this window's
    /// dispatcher.
    /// </summary>
    private readonly WinForms.NotifyIcon tray;
    private readonly Store store;
    /// <summary>
    /// Built from the store in the constructor and handed to the editor, preview and history
    /// window; TryAddHistory checks its Enabled flag before adding anything.
    /// </summary>
    private readonly HistoryStore captureHistory;
    /// <summary>
    /// Re-resolves the brand icon once a minute, so a change of day can switch the seasonal icon
    /// while the app keeps running; the timer is stopped when this window is Closed.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer iconTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Single history window; ShowHistory reuses it while open and the Closed handler resets it to
    /// null so the next call builds a new one.
    /// </summary>
    private HistoryWindow historyWindow;
    /// <summary>
    /// Kept in a field so RefreshBrandIcon can dispose the previous icon after the tray has been
    /// given its replacement.
    /// </summary>
    private System.Drawing.Icon trayIcon;
    private readonly WrapPanel recent = new();
    /// <summary>
    /// Filled by CaptureCard in area, window, full order, which is the same index order
    /// RegisterKeys uses for its keys array.
    /// </summary>
    private readonly List<TextBlock> captureKeyLabels = new();
    private readonly List<Button> captureButtons = new();
    /// <summary>
    /// Header capture button whose tooltip RegisterKeys rewrites with the current area shortcut.
    /// </summary>
    private Button newCaptureButton;
    private readonly TextBlock themeName = Ui.Caption("");
    private readonly TextBlock status = Ui.Label("Ready. Your screenshots stay on this computer.", 13);
    private readonly TextBlock shortcuts = Ui.Label("", 13);
    private readonly TextBlock welcome = new() { TextWrapping=TextWrapping.Wrap, FontSize=17, Margin=new Thickness(5,12,5,6) };
    /// <summary>
    /// Lazily created by ShowWidget and set back to null when the widget closes, so every widget
    /// call goes through the null-conditional operator.
    /// </summary>
    private CaptureWidget widget;
    /// <summary>
    /// Path of the last direct save; WidgetLastExport does nothing while this is still null.
    /// </summary>
    private string lastExport;
    private EditorWindow editor;
    /// <summary>
    /// While a preview is open BeginCapture only activates it, so at most one capture waits for a
    /// decision at a time.
    /// </summary>
    private PreviewWindow preview;
    /// <summary>
    /// Both are set in the SourceInitialized handler; until then hwnd is IntPtr.Zero and the hook
    /// is absent.
    /// </summary>
    private HwndSource source;
    private IntPtr hwnd;
    /// <summary>
    /// True from just before the windows are hidden until the finally block restores them; it
    /// blocks a second capture and makes Exit return without doing anything.
    /// </summary>
    private bool capturing;
    /// <summary>
    /// Set by Exit just before shutdown so OnClosing stops turning close requests into Hide.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// While true, WndProc still marks capture hotkeys handled but does not start a capture.
    /// </summary>
    private bool recordingCaptureShortcut;

    /// <summary>
    /// Modal recorder for one shortcut: returns the accepted label, or null when the dialog is
    /// cancelled or closed. Hotkeys 100 to 102 are unregistered while it is open so pressing an
    /// existing shortcut reaches the text box rather than starting a capture. The finally block
    /// re-registers from stored settings, not from the new label, so a recorded shortcut takes
    /// effect only after Save preferences.
    /// </summary>
    private string PickCaptureShortcut(Window owner, string mode, string current)
    {
        var window = new Window { Owner = owner, Title = "Edit " + mode + " shortcut", Width = 540, Height = 340, MinWidth = 440, MinHeight = 300, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Theme(window);
        var root = new DockPanel { Margin = new Thickness(22) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var body = new StackPanel();
        body.Children.Add(Ui.Label("Press your new shortcut", 21));
        body.Children.Add(Ui.Caption("Current: " + current));
        body.Children.Add(Ui.Caption("Capture shortcuts are paused while this window listens. Use Print Screen, or Ctrl/Alt/Shift with a letter or number."));
        var input = new TextBox { IsReadOnly = true, Text = "Press a key combination…", FontSize = 18, Margin = new Thickness(5,12,5,8), Padding = new Thickness(12), ToolTip = "Press the complete combination, including modifier keys" };
        body.Children.Add(input);
        var message = Ui.Caption("Tab moves to the buttons. Escape cancels. Changes apply after Save preferences.");
        body.Children.Add(message);
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = root;
        // candidate holds the last combination the recorder accepted; result is copied from it
        // only when Save shortcut is pressed, so Cancel returns null even after a valid key press.
        string candidate = null, result = null;
        var recorder = new Jalralia.Core.CaptureShortcutRecorder();
        // IsCancel lets Escape close the dialog with DialogResult false.
        var cancel = Ui.Button("Cancel", () => window.DialogResult = false); cancel.IsCancel = true; buttons.Children.Add(cancel);
        // Save starts disabled and is enabled only once a candidate exists; IsDefault makes Enter
        // press it, which is why OnKey lets Enter through.
        var use = Ui.Button("Save shortcut", () => { if (candidate != null) { result = candidate; window.DialogResult = true; } }); use.IsDefault = true; use.IsEnabled = false; Ui.Primary(use); buttons.Children.Add(use);
        // Runs for every key down and, through the key-up handler, for Print Screen releases;
        // e.IsDown tells the recorder which of the two it is seeing.
        void OnKey(object sender, KeyEventArgs e)
        {
            // With Alt held WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+letter is read from there.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Tab, Enter and Escape pass straight through so focus movement and the default and
            // cancel buttons keep working.
            if (key is Key.Tab or Key.Enter or Key.Escape) return;
            // Lone modifier presses are ignored: the range LeftShift to RightAlt in the Key enum
            // covers both Shift, Ctrl and Alt keys, and the Windows keys are excluded separately,
            // so the recorder waits for the main key.
            if (key is Key.LWin or Key.RWin || key is >= Key.LeftShift and <= Key.RightAlt) return;
            var modifiers = Keyboard.Modifiers;
            // Converts WPF modifier flags into CaptureShortcut bits; holding Ctrl and Shift, for
            // example, yields Control | Shift and zero for Alt and Windows.
            uint hotKeyModifiers = (modifiers.HasFlag(ModifierKeys.Control) ? CaptureShortcut.Control : 0u)
                | (modifiers.HasFlag(ModifierKeys.Alt) ? CaptureShortcut.Alt : 0u)
                | (modifiers.HasFlag(ModifierKeys.Shift) ? CaptureShortcut.Shift : 0u) | (modifiers.HasFlag(ModifierKeys.Windows) ? CaptureShortcut.Windows : 0u);
            // The recorder gets the virtual-key code, the modifier bits and the up/down state; a
            // combination counts only when Record returns true and a Candidate is available, and
            // its Label becomes the text shown and saved.
            if (recorder.Record((uint)KeyInterop.VirtualKeyFromKey(key), hotKeyModifiers, e.IsDown) && recorder.Candidate is { } shortcut)
            {
                candidate = shortcut.Label;
                input.Text = candidate;
                use.IsEnabled = true;
                message.Text = "Captured. Save shortcut, then Save preferences to apply and check conflicts.";
                e.Handled = true;
                return;
            }
            // A rejected key-down shows the unsupported message and is marked handled; a rejected
            // Print Screen release falls through silently.
            if (e.IsDown)
            {
                message.Text = "That combination is unsupported. Use Print Screen, or modifiers with a letter or number.";
                e.Handled = true;
            }
        }
        input.PreviewKeyDown += OnKey;
        // Print Screen is also passed to OnKey on key up, with IsDown false, giving the recorder
        // the release as a second chance to accept it.
        input.PreviewKeyUp += (_, e) =>
        {
            if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.PrintScreen)
            {
                OnKey(input, e);
                e.Handled = true;
            }
        };
        // Focusing the read-only box on load makes the first key press go to the recorder instead
        // of to a button.
        window.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        // Set before the hotkeys are released so any hotkey message still queued is swallowed by
        // WndProc rather than starting a capture.
        recordingCaptureShortcut = true;
        try
        {
            // Ids 100, 101 and 102 are the area, window and full-screen hotkeys, the same ids
            // RegisterKeys and WndProc use.
            for (var i = 0; i < 3; i++) Native.UnregisterHotKey(hwnd, 100 + i);
            return window.ShowDialog() == true ? result : null;
        }
        finally { recordingCaptureShortcut = false; RegisterKeys(); }
    }

    /// <summary>
    /// Creates the widget on first use, restores it from minimised, shows and activates it, and
    /// stores WidgetVisible as true so the next start shows it again.
    /// </summary>
    private void ShowWidget()
    {
        if (widget is null)
        {
            widget = new CaptureWidget(this, store);
            widget.Closed += (_, __) => widget = null;
        }
        widget.WindowState = WindowState.Normal;
        widget.Show();
        widget.Activate();
        store.Settings.WidgetVisible = true;
        store.Save();
    }

    /// <summary>
    /// A visible widget is hidden and the hidden state is saved; a hidden or missing widget goes
    /// through ShowWidget, which creates it when needed.
    /// </summary>
    private void ToggleWidget()
    {
        if (widget?.IsVisible == true)
        {
            widget.Hide();
            store.Settings.WidgetVisible = false;
            store.Save();
            return;
        }
        ShowWidget();
    }

    private void RefreshWidget() => widget?.RefreshControls();

    /// <summary>
    /// The widget is hidden while the modal preferences dialog runs; the finally block shows it
    /// again only if WidgetVisible is still set, since the dialog may have changed it, and
    /// refreshes its controls either way.
    /// </summary>
    internal void WidgetSettings()
    {
        widget?.Hide();
        try
        {
            // Settings owns its dialog with this window, so the hub is shown and activated before
            // the dialog opens.
            ShowHome();
            Settings();
        }
        finally
        {
            if (store.Settings.WidgetVisible) ShowWidget();
            RefreshWidget();
        }
    }

    internal void WidgetWorkspace() => ShowHome();

    /// <summary>
    /// An existing editor is shown, restored from minimised and activated; with no editor the
    /// open-file dialog starts a new one.
    /// </summary>
    internal void WidgetEditor()
    {
        if (editor is not null)
        {
            editor.Show(); if (editor.WindowState == WindowState.Minimized) editor.WindowState = WindowState.Normal; editor.Activate();
        }
        else OpenImage();
    }

    /// <summary>
    /// Unlike ToggleWidget this always records the widget as hidden, even when no widget exists.
    /// </summary>
    internal void WidgetHide()
    {
        widget?.Hide();
        store.Settings.WidgetVisible = false;
        store.Save();
    }

    internal void WidgetExit() => Exit();

    /// <summary>
    /// The export result is owned by the widget when one exists, otherwise by the hub.
    /// </summary>
    internal void WidgetLastExport() { if (lastExport is not null) ExportResult.Show(widget ?? (Window)this, lastExport); }

    public HomeWindow(Store store)
    {
        // The brand style is set before any icon is built, so the window, sidebar and tray icons
        // all use the resolved seasonal or chosen style.
        this.store = store; Brand.SetStyle(ResolvedIcon());
        captureHistory = new HistoryStore(store);
        // A pruning failure is only logged, so startup goes on with the history store still in
        // place.
        try { captureHistory.Prune(); } catch (Exception ex) { StartupLog.Record("History pruning failed: " + ex); }
        Title = "Jalralia • Capture. Explain. Share."; Width=920; Height=650; MinWidth=760; MinHeight=500; WindowStartupLocation=WindowStartupLocation.CenterScreen; Ui.Theme(this);
        // Two columns: a fixed 185-pixel sidebar and a workspace that takes the remaining width.
        var root = new Grid(); root.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(185) }); root.ColumnDefinitions.Add(new ColumnDefinition());
        var side = new DockPanel { Background=Ui.Panel, LastChildFill=true };
        var nav = new StackPanel { Margin=new Thickness(10) };
        // The nav stack is docked to the bottom before the brand panel is added, so Preferences,
        // Hide and Exit stay pinned while the brand panel fills and scrolls above them.
        DockPanel.SetDock(nav, Dock.Bottom);
        nav.Children.Add(Ui.Action("settings","Preferences",()=>Settings(),false));
        // Hide leaves the tray icon and hotkeys active; the window returns through the tray menu,
        // a double-click or ShowHome.
        nav.Children.Add(Ui.Button("Hide to tray",Hide));
        nav.Children.Add(Ui.Button("Exit Jalralia",Exit));
        side.Children.Add(nav);
        var brandPanel=new StackPanel { Margin=new Thickness(12,20,12,10) };
        var brand=new StackPanel { Orientation=Orientation.Horizontal, Margin=new Thickness(8,0,0,26) };
        brand.Children.Add(Brand.Icon(Ui.AccentBrush,25)); brand.Children.Add(new TextBlock { Text="Jalralia", FontWeight=FontWeights.Bold, FontSize=20, Margin=new Thickness(9,0,0,0) });
        brandPanel.Children.Add(brand); brandPanel.Children.Add(Ui.Button("Show / hide capture widget",ToggleWidget)); brandPanel.Children.Add(Ui.Caption("WORKSPACE"));
        var regionNav=Ui.Action("region","Captures",ShowHome); Ui.Selected(regionNav,true); brandPanel.Children.Add(regionNav);
        brandPanel.Children.Add(Ui.Action("open","Open image / project",OpenImage));
        brandPanel.Children.Add(Ui.Action("open","History",ShowHistory));
        brandPanel.Children.Add(Ui.Button("Combine images…",CombineImages));
        brandPanel.Children.Add(Ui.Button("Profile and setup",()=>Settings()));
        brandPanel.Children.Add(Ui.Button("Statistics and achievements",()=>new EngagementWindow(store){Owner=this}.ShowDialog()));
        brandPanel.Children.Add(Ui.Caption("Capture. Explain. Share."));
        brandPanel.Children.Add(Ui.Button("Help · F1",()=>HelpWindow.Show(this,"Overview")));
        // Handled on the window's preview event so F1 opens help whichever control has focus.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.F1) { HelpWindow.Show(this, "Overview"); e.Handled = true; } };
        brandPanel.Children.Add(Ui.Button("About / Info",()=>AboutWindow.Show(this,store)));
        brandPanel.Children.Add(Ui.Button("Feedback",()=>FeedbackWindow.Show(this,store)));
        // A clipboard image is normalised before it reaches the editor; with no image only the
        // status line changes.
        brandPanel.Children.Add(Ui.Action("copy","Paste image",()=>{if(Clipboard.ContainsImage())OpenEditor(Images.Normalise(Clipboard.GetImage()));else status.Text="There is no image on the clipboard.";},false));
        brandPanel.Children.Add(Ui.Caption("Local files. No account needed."));
        side.Children.Add(new ScrollViewer { Content=brandPanel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled }); root.Children.Add(side);
        // The workspace scrolls vertically as a whole, so recent captures wrap into rows.
        var workspace=new DockPanel { Margin=new Thickness(22,18,22,10) }; Grid.SetColumn(workspace,1); root.Children.Add(workspace);
        var top=new StackPanel(); DockPanel.SetDock(top,Dock.Top);
        var titleRow=new DockPanel();
        // The tooltip built here shows the shortcut at startup; RegisterKeys replaces it each time
        // shortcuts are applied.
        var capture=Ui.Action("region","New capture",()=>BeginCapture("area"),true,"Capture a region — "+CaptureShortcut.Display(store.Settings.AreaKey)); newCaptureButton=capture; DockPanel.SetDock(capture,Dock.Right); titleRow.Children.Add(capture); titleRow.Children.Add(Ui.Label("Your capture workspace",23));
        // The greeting is set here and again in Loaded, because first-run setup may change the
        // name or tone in between.
        top.Children.Add(titleRow); themeName.Text=Ui.Palette.Name; top.Children.Add(themeName); welcome.Text=Greeting(); top.Children.Add(welcome);
        var cards=new System.Windows.Controls.Primitives.UniformGrid { Columns=3, Margin=new Thickness(0,14,0,6) };
        // The three cards must stay in area, window, full order because RegisterKeys matches
        // captureKeyLabels and captureButtons to the keys array by index.
        cards.Children.Add(CaptureCard("Region","Choose exactly what you need.","area",store.Settings.AreaKey)); cards.Children.Add(CaptureCard("Window","Select a visible app window.","window",store.Settings.WindowKey)); cards.Children.Add(CaptureCard("Full screen","Capture every connected screen.","full",store.Settings.FullKey));
        top.Children.Add(cards); shortcuts.Foreground=Ui.Muted; shortcuts.FontSize=11; shortcuts.Margin=new Thickness(5,4,5,18); top.Children.Add(shortcuts);
        top.Children.Add(Ui.Label("Recent captures",17)); workspace.Children.Add(top);
        DockPanel.SetDock(status,Dock.Bottom); status.Foreground=Ui.Muted; status.FontSize=11; status.Margin=new Thickness(5,12,5,4); workspace.Children.Add(status);
        workspace.Children.Add(new ScrollViewer { Content=recent, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled }); Content=root;
        trayIcon=Brand.TrayIcon(); tray=new WinForms.NotifyIcon { Text="Jalralia — capture and annotate",Icon=trayIcon,Visible=true };
        // Each menu item marshals its action through Dispatcher.Invoke so window and capture code
        // runs on this window's dispatcher.
        var menu=new WinForms.ContextMenuStrip(); menu.Items.Add("Show / hide capture widget",null,(_,_)=>Dispatcher.Invoke(ToggleWidget)); menu.Items.Add("Open Jalralia",null,(_,_)=>Dispatcher.Invoke(ShowHome)); menu.Items.Add("Capture area",null,(_,_)=>Dispatcher.Invoke(() => BeginCapture("area"))); menu.Items.Add("Capture window",null,(_,_)=>Dispatcher.Invoke(() => BeginCapture("window"))); menu.Items.Add("Capture full desktop",null,(_,_)=>Dispatcher.Invoke(() => BeginCapture("full"))); menu.Items.Add("Exit",null,(_,_)=>Dispatcher.Invoke(Exit)); tray.ContextMenuStrip=menu;
        iconTimer.Tick += (_, _) => RefreshBrandIcon(); iconTimer.Start(); Closed += (_, _) => iconTimer.Stop();
        tray.DoubleClick+=(_,_)=>Dispatcher.Invoke(ShowHome);
        // A window handle exists only after SourceInitialized, so registering hotkeys and hooking
        // WndProc must wait for this event.
        SourceInitialized+=(_,_)=>{hwnd=new WindowInteropHelper(this).Handle;source=HwndSource.FromHwnd(hwnd);source.AddHook(WndProc);RegisterKeys();};
        // Closing is intercepted so the close box hides the hub; Usage.Changed drives the
        // achievement status messages.
        Closing+=OnClosing; store.Usage.Changed+=UsageChanged;
        // On load: recent captures are built, the store's load warning is shown, first-run setup
        // runs modally, and the greeting is recomputed afterwards. A usage warning is written last
        // and replaces the load warning. When the widget was visible last time, the widget is
        // shown and the hub hides, leaving the widget as the visible surface.
        Loaded+=(_,_)=>{RefreshRecent();if(store.LoadWarning!=null)status.Text=store.LoadWarning;if(!store.Settings.SetupCompleted)Settings(true);welcome.Text=Greeting();if(store.Usage.Warning!=null)status.Text=store.Usage.Warning;if(store.Settings.WidgetVisible){ShowWidget();Hide();}};
    }
    /// <summary>
    /// Builds one capture card as a button whose content is icon, title, detail and shortcut
    /// caption. The mode picks the icon: area uses region, full uses screen, anything else uses
    /// window. The caption and button are appended to the lists RegisterKeys updates later.
    /// </summary>
    private FrameworkElement CaptureCard(string title,string detail,string mode,string key)
    { var p=new StackPanel { Margin=new Thickness(3) }; var icon = Ui.Icon(mode=="area"?"region":mode=="full"?"screen":"window",Ui.AccentBrush); icon.Width=27; icon.Height=27; icon.HorizontalAlignment=System.Windows.HorizontalAlignment.Left; icon.Margin=new Thickness(5,0,0,10); p.Children.Add(icon); p.Children.Add(Ui.Label(title,16)); var d=Ui.Caption(detail);d.MinHeight=35;p.Children.Add(d); var shortcut=Ui.Caption(CaptureShortcut.Display(key));captureKeyLabels.Add(shortcut);p.Children.Add(shortcut); var b=Ui.Button(title,()=>BeginCapture(mode),title+" — "+CaptureShortcut.Display(key));b.Content=p;b.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;b.Padding=new Thickness(11);captureButtons.Add(b);return b; }
    /// <summary>
    /// Seasonal switching is passed as enabled only when SeasonalIcons is on and the stored
    /// override date differs from today's date string. Ticking the override therefore pins the
    /// chosen icon for that day only; on the next day the strings no longer match and automatic
    /// switching resumes.
    /// </summary>
    private string ResolvedIcon()=>IconCalendar.Resolve(store.Settings.IconStyle,store.Settings.SeasonalIcons&&store.Settings.IconOverrideDate!=DateTime.Now.ToString("yyyy-MM-dd"),store.Settings.IconObservances,store.Settings.IconCalendarRegion,DateTime.Now);
    /// <summary>
    /// Returns early when the resolved style is unchanged, so most minute ticks do nothing.
    /// Otherwise every open window gets the new icon and the tray gets a new icon object; the old
    /// one is disposed only after the tray has been switched away from it.
    /// </summary>
    private void RefreshBrandIcon(){var id=ResolvedIcon();if(id==Brand.CurrentStyle)return;Brand.SetStyle(id);foreach(Window w in Application.Current.Windows)w.Icon=Brand.WindowIcon();var old=trayIcon;trayIcon=Brand.TrayIcon();tray.Icon=trayIcon;old.Dispose();}
    /// <summary>
    /// Updates card captions and tooltips from the stored keys first, then lets
    /// CaptureShortcutRegistration.Apply release and register ids 100 plus index through the two
    /// callbacks. It returns true only when the failed list is empty, and on failure lists the
    /// affected shortcuts in the status line.
    /// </summary>
    private bool RegisterKeys()
    {
        var keys=new[]{store.Settings.AreaKey,store.Settings.WindowKey,store.Settings.FullKey};
        for(var i=0;i<captureKeyLabels.Count;i++)
        {
            captureKeyLabels[i].Text=CaptureShortcut.Display(keys[i]);
            captureButtons[i].ToolTip=new[]{"Region","Window","Full screen"}[i]+" — "+CaptureShortcut.Display(keys[i]);
        }
        if(newCaptureButton!=null)newCaptureButton.ToolTip="Capture a region — "+CaptureShortcut.Display(keys[0]);
        var failed=CaptureShortcutRegistration.Apply(keys,i=>Native.UnregisterHotKey(hwnd,100+i),(i,m,k)=>Native.RegisterHotKey(hwnd,100+i,m,k));
        shortcuts.Text=$"{CaptureShortcut.Display(keys[0])}  Area     {CaptureShortcut.Display(keys[1])}  Window     {CaptureShortcut.Display(keys[2])}  Full desktop";
        if(failed.Count>0)status.Text="Shortcut unavailable: "+string.Join(", ",failed)+". Change it in Preferences, or use the Capture buttons.";
        return failed.Count==0;
    }
    /// <summary>
    /// Only WM_HOTKEY with id 100 to 102 is handled; the id minus 100 picks the mode, so 101 starts
    /// a window capture. Every other message passes through unhandled.
    /// </summary>
    private IntPtr WndProc(IntPtr h,int msg,IntPtr w,IntPtr l,ref bool handled)
    {
        if(msg==Native.WM_HOTKEY&&w.ToInt32()>=100&&w.ToInt32()<=102)
        {
            // The hotkey is marked handled even while a shortcut is being recorded, so it is
            // consumed either way.
            handled=true;
            if(recordingCaptureShortcut)return IntPtr.Zero;
            BeginCapture(new[]{"area","window","full"}[w.ToInt32()-100]);
        }
        return IntPtr.Zero;
    }
    /// <summary>
    /// Restores from minimised and rebuilds the recent list, since files may have been saved or
    /// deleted while the hub was hidden.
    /// </summary>
    public void ShowHome(){Show();WindowState=WindowState.Normal;Activate();RefreshRecent();}
    /// <summary>
    /// The editor calls this after its canvas menu changes the background, so the hub follows the
    /// stored choice and names the palette that is in use now.
    /// </summary>
    public void ApplyAppearance(){Ui.SetCanvasBackground(store.Settings.CanvasBackground);themeName.Text=Ui.Palette.Name;}
    public void Refresh()=>RefreshRecent();
    /// <summary>
    /// Async void so hotkeys, buttons and menus can start it directly; exceptions from the capture
    /// itself are caught and shown below. Guards run in order: a capture already running, an open
    /// preview, then any modal dialog. Every other visible app window is hidden, the screen is
    /// captured after a delay, and the windows are restored before the result is routed.
    /// </summary>
    public async void BeginCapture(string mode)
    {
        if(capturing)return;
        if(preview!=null)
        {
            preview.Activate();
            return;
        }
        // Block captures while any modal dialog is open; otherwise a queued hotkey
        // could capture the dialog and then reshow Home on top of it.
        if(Application.Current.Windows.Cast<Window>().Any(w=>w.IsVisible&&!w.IsEnabled&&w.OwnedWindows.Count>0))return;
        // Set before any await, so a second hotkey arriving during the delay returns at the first
        // guard.
        capturing=true;
        // Only windows that are genuinely on screen participate.
        var visible=Application.Current.Windows.Cast<Window>().Where(w=>w!=this&&w.IsVisible).ToList();
        // Remember which windows were visible so they are restored after the screenshot.
        var homeVisible = IsVisible;
        BitmapSource image=null;
        try
        {
            Hide();
            foreach(var w in visible)w.Hide();
            // The wait is a base 250 ms plus the delay setting; 3 seconds gives 3250 ms and no
            // delay gives 250 ms.
            await System.Threading.Tasks.Task.Delay(250+store.Settings.DelaySeconds*1000);
            // If Capture.Run throws, the error is shown and image stays null, so nothing is
            // counted or routed.
            image=Capture.Run(mode);
        }
        catch(Exception ex){Ui.Error(ex);}
        finally
        {
            // ShowActivated=false restores the windows without stealing activation.
            if(homeVisible)
            {
                ShowActivated=false; Show(); ShowActivated=true;
            }
            // Each window's own ShowActivated value is put back after it is shown.
            foreach(var w in visible){var was=w.ShowActivated;w.ShowActivated=false;w.Show();w.ShowActivated=was;}
            // Cleared in finally so a failed capture cannot leave later captures and Exit blocked.
            capturing=false;
        }
        if(image!=null)
        {
            // Usage is counted only for a capture that produced an image.
            store.Usage.Capture(mode,DateTime.Now);
            // The four settings are reduced to one decision object telling whether to copy,
            // whether the capture is clipboard-only and whether history is retained.
            var destination=CaptureDestination.Resolve(store.Settings.ClipboardOnly,store.Settings.AutoCopyCapture,store.Settings.OpenEditor,store.Settings.HistoryEnabled);
            if(destination.Copy)
            {
                // A copy failure opens the editor with the history choice and returns, skipping
                // direct save and preview.
                try {Images.Copy(image);status.Text="Screenshot copied to clipboard.";}
                catch (Exception ex) { Ui.Error(ex); OpenEditor(image, retainHistory: destination.RetainHistory); return; }
            }
            if(store.Settings.DirectSaveCapture)
            {
                // A successful direct save records the path for WidgetLastExport and adds the file
                // to the recent list; a failure opens the editor with an explanatory error and
                // returns.
                try { lastExport=Images.SaveDirect(image,store); status.Text="Saved: "+lastExport; RefreshRecent(); }
                catch (Exception ex) { Ui.Error(new InvalidOperationException("Direct save failed. Your capture is available in the editor; choose Save as or correct the output folder.",ex)); OpenEditor(image,retainHistory: destination.RetainHistory);return; }
            }
            // Clipboard-only ends here without history or an editor; the status names the saved
            // file when direct save is on.
            if(destination.ClipboardOnly){status.Text=lastExport!=null && store.Settings.DirectSaveCapture ? "Copied and saved: "+lastExport : "Screenshot copied to clipboard · no history retained.";return;}
            // History is added once here and the id is passed on, so the editor or preview
            // attaches to that entry instead of adding another.
            var id=TryAddHistory(image);
            if(store.Settings.OpenEditor)OpenEditor(image,null,id);
            else { preview=new PreviewWindow(image,store,b=>OpenEditor(b,null,id),RefreshRecent,captureHistory,id); preview.Closed+=(_,_)=>preview=null; preview.Show();preview.Activate(); }
        }
    }
    /// <summary>
    /// Returns null when history is disabled or the add fails; a failure is logged and reported,
    /// but the capture continues to the editor or preview.
    /// </summary>
    private string TryAddHistory(BitmapSource image)
    {
        if(!captureHistory.Enabled)return null;
        try{return captureHistory.Add(image,"Capture");}
        catch(Exception ex){StartupLog.Record("History capture failed: "+ex);Ui.Error(new InvalidOperationException("Capture history could not be saved. Your screenshot is still available to edit, copy or save.",ex));return null;}
    }
    /// <summary>
    /// With retainHistory false the editor gets no history store at all. With it true and no id, a
    /// history entry is added from the document image when there is one, and the entry is then
    /// updated with the document and its rendered annotations. The first call creates the editor;
    /// later calls load the new content into that same window through OpenDocument.
    /// </summary>
    public void OpenEditor(BitmapSource image,Snapshot document=null,string id=null,bool retainHistory=true,string displayName=null)
    {
        if(retainHistory&&id==null){id=TryAddHistory(document?.Image??image);if(id!=null&&document!=null)try{captureHistory.Update(id,document,AnnotationRenderer.Render(document));}catch(Exception ex){Ui.Error(new InvalidOperationException("The editable capture could not be added to history. It is still available in the editor.",ex));}}
        if(editor==null){editor=new EditorWindow(image,store,RefreshRecent,document,retainHistory?captureHistory:null,id,displayName);editor.Closed+=(_,_)=>editor=null;editor.Show();}
        else editor.OpenDocument(image,document,retainHistory?captureHistory:null,id,displayName);
        // Restored from minimised and activated in both the new and reused cases.
        if(editor.WindowState==WindowState.Minimized)editor.WindowState=WindowState.Normal;editor.Activate();
    }
    private void OpenImage()
    {
        // The first filter entry allows all supported image types plus project files; the second
        // shows project files alone.
        var d=new OpenFileDialog{Title="Open image",Filter="Images and projects|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.jalralia|Jalralia project|*.jalralia"};
        // A .jalralia file is loaded as an editable project, and the extension check ignores case.
        // Any other file is opened as a flat image after normalising.
        if(d.ShowDialog(this)==true){if(Path.GetExtension(d.FileName).Equals(".jalralia",StringComparison.OrdinalIgnoreCase)){var p=ProjectFiles.Load(d.FileName);OpenEditor(p.Image,p,null,true,Path.GetFileName(d.FileName));}else OpenEditor(Images.Normalise(Images.Load(d.FileName)),null,null,true,Path.GetFileName(d.FileName));}
    }
    /// <summary>
    /// Reuses an open history window; choosing an entry opens its document with its id, so editor
    /// changes update that entry instead of creating a new one.
    /// </summary>
    private void ShowHistory()
    {
        if(historyWindow!=null){historyWindow.Show();historyWindow.Activate();return;}
        historyWindow=new HistoryWindow(store,captureHistory,(id,doc)=>OpenEditor(doc.Image,doc,id));
        historyWindow.Closed+=(_,_)=>historyWindow=null;
        historyWindow.Show();
    }
    private void CombineImages()
    {
        // Multiselect is required because exactly two files are combined; only a few raster types
        // are offered.
        var d=new OpenFileDialog{Title="Choose two images to combine",Filter="Images|*.png;*.jpg;*.jpeg;*.bmp",Multiselect=true};
        if(d.ShowDialog(this)!=true)return;
        // Any count other than two throws before the arrangement dialog appears.
        if(d.FileNames.Length!=2)throw new InvalidOperationException("Choose exactly two images.");
        var vertical=false;var choice=new Window{Title="Combine images",Owner=this,Width=430,Height=210,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner};Ui.Theme(choice);
        // The arrangement dialog sets vertical through its button handlers; Cancel or closing the
        // window returns without loading either image.
        var p=new StackPanel{Margin=new Thickness(22)};p.Children.Add(Ui.Label("Choose the image arrangement",17));p.Children.Add(Ui.Button("Side by side",()=>{vertical=false;choice.DialogResult=true;}));p.Children.Add(Ui.Button("Stack vertically",()=>{vertical=true;choice.DialogResult=true;}));var cancel=Ui.Button("Cancel",()=>choice.DialogResult=false);cancel.IsCancel=true;p.Children.Add(cancel);choice.Content=p;if(choice.ShowDialog()!=true)return;
        var a=Images.Normalise(Images.Load(d.FileNames[0]));var b=Images.Normalise(Images.Load(d.FileNames[1]));
        // Side by side adds widths and takes the larger height; stacking does the reverse. For
        // example, 800x600 and 400x700 give 1200x700 side by side and 800x1300 stacked.
        // Images.Check sees the size before the bitmap is allocated.
        var width=vertical?Math.Max(a.PixelWidth,b.PixelWidth):a.PixelWidth+b.PixelWidth;var height=vertical?a.PixelHeight+b.PixelHeight:Math.Max(a.PixelHeight,b.PixelHeight);Images.Check(width,height);
        // White fills the whole canvas first, so the area the smaller image leaves uncovered is
        // white; the second image starts right after the first on the chosen axis.
        var visual=new System.Windows.Media.DrawingVisual();using(var dc=visual.RenderOpen()){dc.DrawRectangle(System.Windows.Media.Brushes.White,null,new Rect(0,0,width,height));dc.DrawImage(a,new Rect(0,0,a.PixelWidth,a.PixelHeight));dc.DrawImage(b,new Rect(vertical?0:a.PixelWidth,vertical?a.PixelHeight:0,b.PixelWidth,b.PixelHeight));}
        // Rendering at 96 DPI makes one drawing unit one pixel, so the rectangles above map
        // exactly to pixel sizes; the result opens in the editor with no id, so OpenEditor adds it
        // to history.
        var target=new RenderTargetBitmap(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32);target.Render(visual);OpenEditor(target);
    }
    /// <summary>
    /// Rebuilds the recent panel from the stored recent list, keeping at most 30 entries; missing
    /// files are filtered before Take, so the limit counts existing files. An empty result shows a
    /// placeholder message instead.
    /// </summary>
    private void RefreshRecent()
    {
        recent.Children.Clear();
        foreach(var file in store.Settings.Recent.Where(File.Exists).Take(30))
        {
            var current=file;var card=new StackPanel();
            // Named preview but local to this loop; it hides the preview window field only inside
            // this method.
            var preview=new Border{Background=Ui.CanvasBrush,Height=104,CornerRadius=new CornerRadius(7),Margin=new Thickness(0,0,0,10)};
            try
            {
                using(var stream=File.OpenRead(file))
                {
                    // OnLoad caching decodes the whole image during EndInit, so the stream can
                    // close when the using block ends; DecodePixelWidth 300 keeps thumbnails
                    // small, and Freeze makes the bitmap immutable.
                    var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.DecodePixelWidth=300;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();
                    preview.Child=new Image{Source=bitmap,Stretch=System.Windows.Media.Stretch.Uniform,Margin=new Thickness(5)};
                }
            }catch{preview.Child=Ui.Caption("Preview unavailable");}
            card.Children.Add(preview);card.Children.Add(new TextBlock{Text=Path.GetFileName(file),TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(2),FontWeight=FontWeights.SemiBold});card.Children.Add(Ui.Caption(File.GetLastWriteTime(file).ToString("dd MMM yyyy · HH:mm")));
            // Clicking a card reloads the file from disk, normalises it and opens it in the editor
            // with its file name; the full path is passed as the button's tooltip argument.
            var b=Ui.Button("Edit "+Path.GetFileName(file),()=>OpenEditor(Images.Normalise(Images.Load(current)),null,null,true,Path.GetFileName(current)),file);b.Content=card;b.Width=205;b.Padding=new Thickness(12);b.Margin=new Thickness(4);b.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;recent.Children.Add(b);
        }
        if(recent.Children.Count==0){var empty=new StackPanel{Margin=new Thickness(16,24,16,24)};empty.Children.Add(Ui.Label("Your next clear explanation starts here.",17));empty.Children.Add(Ui.Caption("Capture an area, add your notes, then save. Saved screenshots will appear here."));recent.Children.Add(empty);}
    }
    /// <summary>
    /// Without exiting set, a close request only hides the hub, keeping the tray, hotkeys and
    /// widget alive.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e) { if(!exiting){e.Cancel=true;Hide();} }
    /// <summary>
    /// Exits in a fixed order: refuse during a capture, close each editor, close the preview, then
    /// save and release resources. Any window that stays open stops the exit with nothing released.
    /// </summary>
    private void Exit() {
        if(capturing)return;
        // Close editors one at a time and stop if one stays open, e.g. because
        // the user cancelled the unsaved-changes prompt.
        foreach(var editor in Application.Current.Windows.OfType<EditorWindow>().ToArray()){editor.Close();if(Application.Current.Windows.Cast<Window>().Contains(editor))return;}
        // Stop if the preview stays open after being asked to close.
        preview?.Close();if(preview is not null)return;
        // exiting is set before Shutdown closes the windows so OnClosing no longer cancels; the
        // tray icon is hidden before disposal, then the shared icon object is disposed.
        store.Save();exiting=true;for(var i=0;i<3;i++)Native.UnregisterHotKey(hwnd,100+i);source?.RemoveHook(WndProc);tray.Visible=false;tray.Dispose();trayIcon.Dispose();Application.Current.Shutdown();
    }
    /// <summary>
    /// Returns the fixed tagline when greetings are off; otherwise the greeting depends on the
    /// stored name, tone and current time.
    /// </summary>
    private string Greeting()
        =>store.Settings.GreetingsEnabled?Greetings.Choose(store.Settings.PreferredName,store.Settings.GreetingTone,DateTime.Now):"Capture. Explain. Share.";
    /// <summary>
    /// A usage warning replaces any celebration. When celebrations are enabled, the first unlocked
    /// id is announced in the status line, prefixed with the preferred name and a comma when one is
    /// set, and the tray tooltip names the achievement.
    /// </summary>
    private void UsageChanged(IReadOnlyList<string> ids)
    {
        if (store.Usage.Warning != null) { status.Text = store.Usage.Warning; return; }
        if (ids.Count == 0 || !store.Settings.CelebrationsEnabled) return;
        var achievement = Achievements.Get(ids[0]);
        var name = store.Settings.PreferredName;
        status.Text = (string.IsNullOrWhiteSpace(name) ? "" : name + ", ") + "achievement unlocked: " + achievement.Name + " · View Statistics and achievements";
        tray.Text = "Jalralia · " + achievement.Name;
    }
    /// <summary>
    /// Builds the preferences dialog from the current settings; p is store.Settings itself, so
    /// apart from Skip setup nothing is written until Save preferences. With firstRun the dialog is
    /// titled as a welcome and its buttons become Skip setup and Start capturing.
    /// </summary>
    private void Settings(bool firstRun=false)
    {
        // Adds a themed checkbox to the given panel and returns it so its state can be read on
        // save.
        CheckBox Toggle(StackPanel body,string label,bool value){var c=new CheckBox{Content=label,IsChecked=value,Foreground=Ui.Ink,Margin=new Thickness(5,9,5,9)};body.Children.Add(c);return c;}
        var p=store.Settings;var w=new Window{Owner=this,Title=firstRun?"Welcome to Jalralia":"Profile and preferences",Width=740,Height=Math.Min(770,SystemParameters.WorkArea.Height-40),MinWidth=600,MinHeight=480,WindowStartupLocation=WindowStartupLocation.CenterOwner};Ui.Theme(w);
        var root=new DockPanel { Margin=new Thickness(18) };
        var head=new StackPanel();head.Children.Add(Ui.Label(firstRun?"Make Jalralia yours":"Profile and preferences",24));head.Children.Add(Ui.Caption("Capture. Explain. Share.  ·  Local profile. No registration needed."));DockPanel.SetDock(head,Dock.Top);root.Children.Add(head);
        var actions=new WrapPanel { HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0) };DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        // Each call adds a tab whose content is a scrolling panel and returns that panel for the
        // caller to fill.
        var tabs=new TabControl { Margin=new Thickness(0,15,0,0) };root.Children.Add(tabs);StackPanel Panel(string title){var pnl=new StackPanel { Margin=new Thickness(16) };tabs.Items.Add(new TabItem { Header=title,Content=new ScrollViewer { Content=pnl,VerticalScrollBarVisibility=ScrollBarVisibility.Auto } });return pnl;}
        var identity=Panel("Profile");identity.Children.Add(Ui.Label("A little personality, entirely optional",18));
        // The initials caption updates on every keystroke in the name box.
        var name=Field(identity,"Preferred name or nickname",p.PreferredName,40);var initials=Ui.Caption(Initials(name.Text));identity.Children.Add(initials);name.TextChanged+=(_,_)=>initials.Text=Initials(name.Text);identity.Children.Add(Ui.Caption("Your name stays on this computer. Sharing cards excludes it unless you opt in."));
        identity.Children.Add(Ui.Label("Greeting style",13));var tone=new ComboBox { ItemsSource=new[]{"Friendly","Playful","Professional"},SelectedItem=p.GreetingTone,Margin=new Thickness(5),Padding=new Thickness(7) };identity.Children.Add(tone);
        var greetings=Toggle(identity,"Show a personalised greeting at launch",p.GreetingsEnabled);
        var celebrations=Toggle(identity,"Show subtle achievement celebrations",p.CelebrationsEnabled);
        identity.Children.Add(Ui.Caption("Celebrations are quiet status messages. Achievements remain available when celebrations are off."));
        Panel("Website link").Children.Add(WebsiteLinkUi.Panel(w,store));
        var capture=Panel("Capture");
        capture.Children.Add(Ui.Label("Where should new screenshots go?",18));
        // Index 2 means clipboard only, 1 opens the editor and 0 shows the preview; ClipboardOnly
        // wins when both flags are set, and saving maps the index back to the two flags.
        var destination=new ComboBox { ItemsSource=new[]{"Preview with Copy / Save / Edit","Open editor","Clipboard only"},SelectedIndex=p.ClipboardOnly?2 : p.OpenEditor ? 1 : 0,Margin=new Thickness(5),Padding=new Thickness(7) };capture.Children.Add(destination);
        var autoCopy=Toggle(capture,"Also copy each new capture to the clipboard",p.AutoCopyCapture);
        var historyTab=Panel("History");
        var history=Toggle(historyTab,"Retain capture history on this computer",p.HistoryEnabled);
        // Both numbers are typed as text, with length limits of 4 and 3 characters, and are parsed
        // with int.Parse only on save.
        var limit=Field(historyTab,"Maximum captures (10–1000)",p.HistoryLimit.ToString(),4);var days=Field(historyTab,"Retention in days (1–365)",p.HistoryDays.ToString(),3);
        historyTab.Children.Add(Ui.Caption("History contains source pixels and editable annotations. It is optional. Clipboard-only captures skip retention even when this is enabled. Open History to review or delete retained captures."));
        capture.Children.Add(Ui.Caption("Clipboard only skips history. Other destinations keep source pixels only when history is enabled. Manage retention in History."));
        // The stored seconds map to an index by position in 0, 3, 5, so 3 seconds selects index 1;
        // saving maps the index back through the same array.
        capture.Children.Add(Ui.Label("Capture delay",13));var delay=new ComboBox { ItemsSource=new[]{"No delay","3 seconds","5 seconds"},SelectedIndex=Array.IndexOf(new[]{0,3,5},p.DelaySeconds),Margin=new Thickness(5),Padding=new Thickness(7) };capture.Children.Add(delay);
        var widget=Panel("Widget");
        widget.Children.Add(Ui.Label("A smaller capture companion",18));
        var widgetVisible=Toggle(widget,"Show capture widget",p.WidgetVisible);
        var widgetCollapsed=Toggle(widget,"Start with the collapsed mini-widget",p.WidgetCollapsed);
        var widgetTopmost=Toggle(widget,"Keep widget above other windows",p.WidgetTopmost);
        widget.Children.Add(Ui.Caption("Hide is separate from Exit. Global shortcuts and your editor tabs keep working. Open the full workspace for your profile, statistics and history."));
        var shortcutsTab=Panel("Shortcuts");shortcutsTab.Children.Add(Ui.Label("Capture shortcuts",18));shortcutsTab.Children.Add(Ui.Caption("Choose Edit, press a new key combination, then Save shortcut. Choose Save preferences below to apply your changes. Print Screen works alone or with Ctrl, Alt and Shift; letters and digits require a modifier. Windows may reserve some combinations."));
        // One read-only box and Edit button per shortcut, in area, window, full order; the box
        // changes only through PickCaptureShortcut, owned by this dialog, and the boxes are read
        // on save in that order.
        var keys=new List<TextBox>();foreach(var item in new[]{("Area",p.AreaKey),("Window",p.WindowKey),("Full desktop",p.FullKey)}){shortcutsTab.Children.Add(Ui.Label(item.Item1,13));var line=new DockPanel { Margin=new Thickness(5) };var box=new TextBox { Text=CaptureShortcut.Display(item.Item2),IsReadOnly=true,VerticalContentAlignment=System.Windows.VerticalAlignment.Center,Margin=new Thickness(0,0,8,0),ToolTip="Use Edit to record a new shortcut" };var edit=Ui.Button("Edit",()=>{var value=PickCaptureShortcut(w,item.Item1,box.Text);if(value!=null)box.Text=value;},"Edit "+item.Item1+" capture shortcut");System.Windows.Automation.AutomationProperties.SetName(edit,"Edit "+item.Item1+" capture shortcut");DockPanel.SetDock(edit,Dock.Right);line.Children.Add(edit);line.Children.Add(box);shortcutsTab.Children.Add(line);keys.Add(box);}
        // Restoring defaults only rewrites the boxes; nothing is registered until Save
        // preferences.
        shortcutsTab.Children.Add(Ui.Button("Restore default capture shortcuts",()=>{for(var i=0;i<keys.Count;i++)keys[i].Text=new[]{"Ctrl+Shift+1","Ctrl+Shift+2","Ctrl+Shift+3"}[i];}));
        shortcutsTab.Children.Add(Ui.Label("Editor shortcut reference",18));shortcutsTab.Children.Add(Ui.Caption("Ctrl+C  Copy image or selected area\nCtrl+S  Save image\nCtrl+Z / Ctrl+Y  Undo / Redo\nCtrl+A  Select all annotations\nCtrl+D  Duplicate selected annotations\nDelete  Delete selected elements or pixels\nEscape  Cancel gesture or clear selection\nCtrl+mouse wheel / Ctrl++ / Ctrl+−  Zoom\nCtrl+0  Fit image\nShift+click  Add/remove element selection\nF1  Offline quick help"));
        // Themes are listed by name and chosen by id, so SelectedValue is the id saved as ThemeId.
        var looks=Panel("Appearance");looks.Children.Add(Ui.Label("Your workspace, your colours",18));var theme=new ComboBox { ItemsSource=ThemeCatalog.All,DisplayMemberPath="Name",SelectedValuePath="Id",SelectedValue=p.ThemeId,Margin=new Thickness(5),Padding=new Thickness(7) };looks.Children.Add(theme);looks.Children.Add(Ui.Caption("Jalralia Electric pairs a bright electric blue with ink navy and crisp white. Annotation palettes are selected separately in the editor."));
        looks.Children.Add(Ui.Label("Editor canvas background",13));var canvasBackground=new ComboBox { ItemsSource=new[]{"Follow theme","Light","Dark"},SelectedItem=p.CanvasBackground,Margin=new Thickness(5) };looks.Children.Add(canvasBackground);
        looks.Children.Add(Ui.Caption("Changes the workspace around the screenshot. Image pixels and exports stay the same."));
        looks.Children.Add(Ui.Button("Customise side toolbar…",()=>ToolbarCustomisation.Show(w,store)));
        var iconsTab=Panel("Icons");iconsTab.Children.Add(Ui.Label("Your Jalralia icon",18));
        // Each icon style becomes an item with a preview image; its Tag carries the style id that
        // is saved, and the stored style starts selected.
        var iconChoice=new ComboBox { Margin=new Thickness(5) };foreach(var style in IconCalendar.Styles){var item=new StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal };item.Children.Add(new System.Windows.Controls.Image { Source=Brand.Preview(style.Id),Width=36,Height=36,Margin=new Thickness(0,0,12,0) });item.Children.Add(Ui.Label(style.Name,13));iconChoice.Items.Add(new ComboBoxItem { Tag=style.Id,Content=item,IsSelected=style.Id==p.IconStyle });}
        // The override box starts ticked only when the stored override date equals today's date
        // string.
        iconsTab.Children.Add(iconChoice);var seasonal=Toggle(iconsTab,"Automatically switch seasonal icons",p.SeasonalIcons);var overrideToday=Toggle(iconsTab,"Use my selected icon for the rest of today",p.IconOverrideDate==DateTime.Now.ToString("yyyy-MM-dd"));
        iconsTab.Children.Add(Ui.Caption("Seasonal icons appear on the selected observance day only, using your computer’s local date. Outside those days your chosen icon returns. Untick today’s override to resume automatic switching."));
        iconsTab.Children.Add(Ui.Label("Observance calendar (independent of your account)",13));
        var calendar=new ComboBox { ItemsSource=new[]{"South Africa","India"},SelectedIndex=p.IconCalendarRegion=="india"?1 : 0,Margin=new Thickness(5) };iconsTab.Children.Add(calendar);
        // Styles after the first six get an observance checkbox, ticked when their id is in the
        // stored list.
        var observances=new List<(string Id,CheckBox Check)>();foreach(var style in IconCalendar.Styles.Skip(6))observances.Add((style.Id,Toggle(iconsTab,style.Name,p.IconObservances.Contains(style.Id))));
        var nextIcon=Ui.Caption("");iconsTab.Children.Add(nextIcon);
        // Finds the next observance among the ticked ones for the selected region code, which is
        // india for index 1 and za otherwise; the prefix tells whether automatic switching is on.
        void UpdateIconPreview(){var next=IconCalendar.Next(DateTime.Now,observances.Where(x=>x.Check.IsChecked==true).Select(x=>x.Id),calendar.SelectedIndex==1?"india":"za");nextIcon.Text=(seasonal.IsChecked==true?"Next enabled observance: ":"Automatic switching is off. Next selected observance: ")+(next==null?"none selected":IconCalendar.Get(next.Id).Name+" · "+next.Date.ToString("dd/MM/yyyy"));}
        // The preview line is recomputed whenever an observance, the region or the seasonal switch
        // changes, and once now for the initial state.
        foreach(var o in observances){o.Check.Checked+=(_,__)=>UpdateIconPreview();o.Check.Unchecked+=(_,__)=>UpdateIconPreview();}calendar.SelectionChanged+=(_,__)=>UpdateIconPreview();seasonal.Checked+=(_,__)=>UpdateIconPreview();seasonal.Unchecked+=(_,__)=>UpdateIconPreview();UpdateIconPreview();iconsTab.Children.Add(Ui.Caption("Gregorian Easter is calculated locally. Diwali dates are verified for 2026–2027 only; future years await a calendar update. Window/tray icons can change; the executable and pinned Windows shortcuts keep their packaged icon."));
        var export=Panel("Export");export.Children.Add(Ui.Label("Save where you work",18));
        var pinFolder=Toggle(export,"Pin a default output folder",p.PinExportFolder);
        // The folder box starts from the pinned folder when pinning is on, otherwise from the last
        // save folder; choosing a folder with Browse also ticks pinning.
        var outputFolder=Field(export,"Default save folder",p.PinExportFolder ? p.PinnedExportFolder : p.SaveFolder,1000);var folderButtons=new WrapPanel();folderButtons.Children.Add(Ui.Button("Browse…",()=>{using var d=new WinForms.FolderBrowserDialog{Description="Choose Jalralia output folder",UseDescriptionForTitle=true,SelectedPath=outputFolder.Text};if(d.ShowDialog()==WinForms.DialogResult.OK){outputFolder.Text=d.SelectedPath;pinFolder.IsChecked=true;}}));folderButtons.Children.Add(Ui.Button("Open folder",()=>ExportResult.OpenFolder(outputFolder.Text)));export.Children.Add(folderButtons);
        export.Children.Add(Ui.Caption("A pinned folder stays fixed even after Save as elsewhere. With pinning off, use the last Save as folder. This does not move your editable library, profile or statistics."));
        var directSave=Toggle(export,"Also save each new capture directly",p.DirectSaveCapture);
        export.Children.Add(Ui.Caption("Optional: works alongside clipboard, preview or editor. Save as always asks; Save directly uses this folder. A failed save keeps the capture available in the editor."));
        // UpdateFileName is a local function declared further down; the example name follows
        // changes to the prefix and the format.
        export.Children.Add(Ui.Label("Default image format",13));var format=new ComboBox { ItemsSource=new[]{"PNG","JPEG"},SelectedItem=p.ExportFormat,Margin=new Thickness(5) };export.Children.Add(format);var jpegQuality=Field(export,"JPEG quality (1–100)",p.JpegQuality.ToString(),3);var prefix=Field(export,"File-name prefix",p.FilePrefix,60);var filename=Ui.Caption("");export.Children.Add(filename);prefix.TextChanged+=(_,__)=>UpdateFileName();format.SelectionChanged+=(_,__)=>UpdateFileName();UpdateFileName();
        var timestamp=Toggle(export,"Append export date/time to images",p.ExportTimestamp);var url=Field(export,"Optional source URL label (manual)",p.ExportSourceUrl,1000);export.Children.Add(Ui.Caption("Labels affect screenshot exports only. Achievement cards never include screenshot content, URLs or capture metadata. File paths are copied only when you explicitly choose Copy file path."));
        // On first run, skipping still marks setup complete and saves, so the welcome dialog does
        // not open again at the next start.
        actions.Children.Add(Ui.Button(firstRun?"Skip setup":"Cancel",()=>{ if(firstRun){p.SetupCompleted=true;store.Save();}w.Close();}));
        // The number fields and the save folder are checked and the shortcuts validated before any
        // setting is assigned. A rejected value throws into the catch, where Ui.Error reports it and
        // the dialog stays open.
        actions.Children.Add(Ui.Button(firstRun?"Start capturing":"Save preferences",()=>{try{var captureKeys=keys.Select(x=>x.Text).ToArray();int quality=int.Parse(jpegQuality.Text),historyLimit=int.Parse(limit.Text),historyDays=int.Parse(days.Text);var folder=Jalralia.Core.ExportFiles.SafeFolder(outputFolder.Text);ValidateCaptureKeys(captureKeys);store.Settings.PreferredName=name.Text.Trim();store.Settings.GreetingTone=tone.SelectedItem as string??"Friendly";store.Settings.GreetingsEnabled=greetings.IsChecked==true;store.Settings.CelebrationsEnabled=celebrations.IsChecked==true;store.Settings.ClipboardOnly=destination.SelectedIndex==2;store.Settings.OpenEditor=destination.SelectedIndex==1;store.Settings.AutoCopyCapture=autoCopy.IsChecked==true;store.Settings.HistoryEnabled=history.IsChecked==true;store.Settings.ThemeId=theme.SelectedValue as string??ThemeCatalog.DefaultId;store.Settings.CanvasBackground=canvasBackground.SelectedItem as string??Preferences.FollowTheme;store.Settings.SeasonalIcons=seasonal.IsChecked==true;store.Settings.IconStyle=(iconChoice.SelectedItem as ComboBoxItem)?.Tag as string??IconCalendar.DefaultId;store.Settings.IconCalendarRegion=calendar.SelectedIndex==1?"india":"za";store.Settings.IconObservances=observances.Where(x=>x.Check.IsChecked==true).Select(x=>x.Id).ToList();store.Settings.IconOverrideDate=overrideToday.IsChecked==true?DateTime.Now.ToString("yyyy-MM-dd"):Preferences.NoOverride;store.Settings.PinExportFolder=pinFolder.IsChecked==true;store.Settings.PinnedExportFolder=pinFolder.IsChecked==true?folder:Jalralia.Core.ExportFiles.DefaultSaveFolder;store.Settings.SaveFolder=folder;store.Settings.DirectSaveCapture=directSave.IsChecked==true;store.Settings.ExportFormat=format.SelectedItem as string??"PNG";store.Settings.JpegQuality=quality;store.Settings.FilePrefix=Jalralia.Core.ExportFiles.SafePrefix(prefix.Text);store.Settings.ExportTimestamp=timestamp.IsChecked==true;store.Settings.ExportSourceUrl=string.IsNullOrWhiteSpace(url.Text)?"":url.Text.Trim();store.Settings.HistoryLimit=historyLimit;store.Settings.HistoryDays=historyDays;store.Settings.DelaySeconds=new[]{0,3,5}[delay.SelectedIndex];store.Settings.AreaKey=captureKeys[0];store.Settings.WindowKey=captureKeys[1];store.Settings.FullKey=captureKeys[2];store.Settings.WidgetVisible=widgetVisible.IsChecked==true;store.Settings.WidgetCollapsed=widgetCollapsed.IsChecked==true;store.Settings.WidgetTopmost=widgetTopmost.IsChecked==true;if(firstRun)store.Settings.SetupCompleted=true;store.Save();RegisterKeys();Ui.ApplyTheme(store.Settings.ThemeId);ApplyAppearance();RefreshRecent();RefreshBrandIcon();preview?.ApplyPreferences();historyWindow?.ApplyPreferences();if(store.Settings.WidgetVisible)ShowWidget();else WidgetHide();RefreshWidget();welcome.Text=Greeting();w.Close();}catch(Exception ex){Ui.Error(ex);}}));
        w.Content=root;
        // Shows a sample file name built from the current prefix, the current time and the chosen
        // format.
        void UpdateFileName(){filename.Text="Example: "+Jalralia.Core.ExportFiles.FileName(prefix.Text,DateTime.Now,format.SelectedItem as string);}
        // Modal, so callers such as WidgetSettings and the first-run path in Loaded continue only
        // after the dialog closes.
        w.ShowDialog();
    }

    /// <summary>
    /// Validates by registering the candidate shortcuts for real; on success they stay registered.
    /// On failure the stored shortcuts are registered again and an exception is thrown whose
    /// message depends on whether that restore fully succeeded, which the save handler shows
    /// through Ui.Error.
    /// </summary>
    private void ValidateCaptureKeys(string[] keys)
    {
        var failed=CaptureShortcutRegistration.Apply(keys,i=>Native.UnregisterHotKey(hwnd,100+i),(i,m,k)=>Native.RegisterHotKey(hwnd,100+i,m,k));
        if(failed.Count>0)
        {
            var restored=RegisterKeys();
            throw new InvalidOperationException(string.Join(", ",failed)+" is unavailable. Windows, Snipping Tool or another app may own it. "+(restored?"Your previous shortcuts have been restored; choose another combination.":"Some previous shortcuts are also unavailable. Your saved preferences are unchanged; use the Capture buttons and review the hub warning."));
        }
    }
    /// <summary>
    /// Takes the first letter of up to two space-separated words and uppercases it, so "blue fox
    /// river" gives BF; an empty or blank name gives a fixed two-letter fallback.
    /// </summary>
    private static string Initials(string name){var parts=(name??"").Split(' ',StringSplitOptions.RemoveEmptyEntries);return "Profile initials: "+(parts.Length==0?"SD":new string(parts.Take(2).Select(x=>char.ToUpperInvariant(x[0])).ToArray()));}
    /// <summary>
    /// Adds a label and a padded text box to the panel; MaxLength caps what can be typed, with 1000
    /// as the default.
    /// </summary>
    internal static TextBox Field(StackPanel body,string label,string value,int max=1000){body.Children.Add(Ui.Label(label,13));var t=new TextBox { Text=value,MaxLength=max,Padding=new Thickness(8),Margin=new Thickness(5) };body.Children.Add(t);return t;}
}
