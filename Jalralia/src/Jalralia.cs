/*
 * Holds the annotation app's step-number counter, its saved-style manager window, the user
 * preferences model and the store that loads, repairs and saves those preferences. StepSession
 * stamps numbered copies of a template mark, continuing from the highest number already on the
 * canvas. StyleManagerWindow lists saved styles from a Store, and each of its buttons changes them
 * through QuickStyles before rebuilding the list. Store deserialises Preferences from
 * settings.json in the data folder, then clamps or resets each field before anything reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using Jalralia.Core;
using WinForms = System.Windows.Forms;
namespace Jalralia;
public sealed class StepSession
{
/// <summary>
/// Template for every new step marker; Create copies it with a with-expression and replaces only
/// Id, Tool, position and Text, so edits here affect markers created afterwards.
/// </summary>
public Mark Style { get; set; } = new("Step",0,0,0,0,System.Windows.Media.Color.FromArgb(255,0,191,168),3,"",24){Shape="Circle",Size=38,LabelColour="#FFFFFF",Fill="#FFFFFF",FontSize=24};
/// <summary>
/// Stays within 0 to 9999, because SetNext rejects values outside that range and every increment
/// saturates at 9999.
/// </summary>
public int Next { get; private set; } = 1;
/// <summary>
/// Continues numbering after existing Step marks: texts "3", "7", "-1" and "abc" give 3, 7, 0, 0,
/// because NumberStyles.None rejects signs and whitespace, so Next becomes 8. With no Step marks,
/// DefaultIfEmpty makes Next 1.
/// </summary>
public StepSession(IEnumerable<Mark>? existing = null){if(existing is not null){int last=existing.Where(m=>m.Tool=="Step").Select(m=>int.TryParse(m.Text,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out int n)&&n>=0&&n<=9999?n:0).DefaultIfEmpty(0).Max();Next=Math.Min(9999,last+1);}}
/// <summary>
/// Accepts 0 even though fresh sessions start at 1.
/// </summary>
public void SetNext(int value){if(value<0||value>9999)throw new ArgumentOutOfRangeException(nameof(value));Next=value;}
/// <summary>
/// X2 and Y2 equal X and Y, so the marker is a single point. Once Next reaches 9999, every later
/// marker is also labelled "9999".
/// </summary>
public Mark Create(double x,double y){var m=Style with{Id=Guid.NewGuid(),Tool="Step",X=x,Y=y,X2=x,Y2=y,Text=Next.ToString(System.Globalization.CultureInfo.InvariantCulture)};Next=Math.Min(9999,Next+1);return m;}
}
public sealed class StyleManagerWindow:System.Windows.Window
{
 /// <summary>
 /// Current is null when nothing is selected, so each button handler returns early in that case.
 /// </summary>
 readonly Store store;readonly System.Windows.Controls.ListBox list=new(){DisplayMemberPath="Caption",Margin=new System.Windows.Thickness(4),HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch};readonly System.Windows.Controls.TextBlock count=Ui.Caption("");readonly System.Windows.Controls.Button rename,duplicate,favourite,remove;ToolStyle? Current=>(list.SelectedItem as StyleRow)?.Style;
/// <summary>
/// Header is docked top and actions bottom before the list is added last, so the list fills the
/// remaining space as the DockPanel's last child. The import handler appends to count.Text only
/// after Refresh, because Refresh overwrites that text. The selection handler is attached before
/// the first Refresh, so the initial selection sets button states and the favourite caption.
/// </summary>
public StyleManagerWindow(System.Windows.Window owner,Store store){this.store=store;Owner=owner;Title="Manage saved styles";Width=740;Height=560;MinWidth=610;MinHeight=430;WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner;Ui.Theme(this);var root=new System.Windows.Controls.DockPanel{Margin=new System.Windows.Thickness(20)};var header=new System.Windows.Controls.StackPanel{};System.Windows.Controls.DockPanel.SetDock(header,System.Windows.Controls.Dock.Top);header.Children.Add(Ui.Label("Your annotation styles",24));header.Children.Add(Ui.Caption("Save a consistent look, mark favourites and share style packs. Your screenshots are not included."));header.Children.Add(count);root.Children.Add(header);var actions=new System.Windows.Controls.StackPanel{};System.Windows.Controls.DockPanel.SetDock(actions,System.Windows.Controls.Dock.Bottom);var wrap=new System.Windows.Controls.WrapPanel();rename=Ui.Button("Rename",()=>{var s=Current;if(s is null)return;var name=Ui.Ask(this,"Rename style","Style name",s.Name);if(name is null)return;QuickStyles.Rename(store,s.Style.Tool,s.Name,name);Refresh();});wrap.Children.Add(rename);duplicate=Ui.Button("Duplicate",()=>{var s=Current;if(s is null)return;QuickStyles.Duplicate(store,s.Style.Tool,s.Name);Refresh();});wrap.Children.Add(duplicate);favourite=Ui.Button("☆ Favourite",()=>{var s=Current;if(s is null)return;QuickStyles.Favourite(store,s.Style.Tool,s.Name,!s.Favourite);Refresh(s.Style.Tool,s.Name);});wrap.Children.Add(favourite);remove=Ui.Button("Delete",()=>{var s=Current;if(s is null)return;var list=QuickStyles.ForUpdate(store);list.RemoveAll(x=>x.Name==s.Name&&x.Style.Tool==s.Style.Tool);QuickStyles.Save(store,list);Refresh();});wrap.Children.Add(remove);actions.Children.Add(wrap);var wrap2=new System.Windows.Controls.WrapPanel();wrap2.Children.Add(Ui.Button("Import style pack…",()=>{var d=new OpenFileDialog{Title="Import annotation style pack",Filter="Jalralia style pack|*.json"};if(d.ShowDialog(this)!=true)return;var imported=QuickStyles.Import(store,d.FileName);Refresh();count.Text+=$" · Imported {imported}; matching names were given a new suffix.";}));wrap2.Children.Add(Ui.Button("Export all styles…",()=>{var d=new SaveFileDialog{Title="Export annotation style pack",Filter="Jalralia style pack|*.json",FileName="Jalralia-styles.json"};if(d.ShowDialog(this)==true){QuickStyles.Export(store,d.FileName);count.Text="Style pack exported. It contains annotation appearances only.";}}));wrap2.Children.Add(Ui.Button("Done",Close));actions.Children.Add(wrap2);root.Children.Add(actions);root.Children.Add(list);Content=root;list.SelectionChanged+=(_,_)=>{bool selected=Current is not null;rename.IsEnabled=duplicate.IsEnabled=favourite.IsEnabled=remove.IsEnabled=selected;favourite.Content=(Current?.Favourite==true)?"★ Unfavourite":"☆ Favourite";};Refresh();}
/// <summary>
/// Sorts favourites first, then by tool, then by name ignoring case. A favourite named "Red" for
/// tool "Arrow" shows as "★  Red   ·   Arrow". It reselects the row matching tool and name, as the
/// favourite toggle passes them, and otherwise selects the first row or null when empty.
/// </summary>
void Refresh(string? tool=null,string? name=null){var rows=QuickStyles.Load(store).OrderByDescending(s=>s.Favourite).ThenBy(s=>s.Style.Tool).ThenBy(s=>s.Name,StringComparer.OrdinalIgnoreCase).Select(s=>new StyleRow(s,(s.Favourite?"★  ":"")+s.Name+"   ·   "+s.Style.Tool)).ToArray();list.ItemsSource=rows;list.SelectedItem=rows.FirstOrDefault(s=>s.Style.Style.Tool==tool&&s.Style.Name==name)??rows.FirstOrDefault();count.Text=$"{rows.Length} / 100 saved styles · Favourites appear first";}
/// <summary>
/// Caption is the text the list shows through DisplayMemberPath.
/// </summary>
sealed record StyleRow(ToolStyle Style,string Caption);
}

/// <summary>
/// Serialised to and from settings.json by Store with System.Text.Json. Keys missing from the file
/// keep the defaults below, and Store corrects out-of-range values after loading.
/// </summary>
public sealed class Preferences
{
public bool SetupCompleted { get; set; }
public string PreferredName { get; set; } = "";
public string GreetingTone { get; set; }="Friendly";
public bool GreetingsEnabled { get; set; } = true;
public bool CelebrationsEnabled { get; set; } = true;
public bool AutoCopyCapture { get; set; } = true;
/// <summary>
/// Defaults to 0 when absent from older files, which triggers the migration below.
/// </summary>
public int CapturePreferenceVersion { get; set; }
/// <summary>Turns on automatic copying of captures exactly once per settings file.</summary>
public bool MigrateCapturePreferences()
{
// Returning false tells Store no save is needed.
if(CapturePreferenceVersion>=1)return false;
AutoCopyCapture=true;
CapturePreferenceVersion=1;
return true;
}
public bool ClipboardOnly { get; set; }
/// <summary>
/// Null is preserved by Store; only a non-null list is passed through ToolbarLayout.Resolve.
/// </summary>
public List<string>? ToolbarTools { get; set; }
public bool WidgetVisible { get; set; } = true;
public bool ToolbarIconsOnly { get; set; }
public bool WidgetCollapsed { get; set; }
public bool WidgetTopmost { get; set; }
public string WidgetMode { get; set; } = "area";
public double WidgetLeft { get; set; } = 20;
public double WidgetTop { get; set; } = 20;
public string SaveFolder { get; set; } = "";
public string PinnedExportFolder { get; set; } = "";
public bool PinExportFolder { get; set; }
public string ExportFormat { get; set; } = "PNG";
/// <summary>
/// Store clamps this to 1–100.
/// </summary>
public int JpegQuality { get; set; } = 95;
public bool DirectSaveCapture { get; set; }
public bool KeepToolActive { get; set; }
public string ShapeFill { get; set; } = "#00000000"; public double ShapeFillOpacity { get; set; } = .20;
public double RectangleRadius { get; set; }
public bool ShapeDashed { get; set; }
public string StepShape { get; set; } = "Circle"; public double StepSize { get; set; } = 38; public string StepLabelColour { get; set; } = "#FFFFFF";
public string BlurStyle { get; set; } = "Soft"; public int BlurStrength { get; set; } = 10; public int NextStep { get; set; } = 1;
public bool ExportTimestamp { get; set; }
public string FilePrefix { get; set; } = "Capture";
public bool HistoryEnabled { get; set; }
public string ExportSourceUrl { get; set; } = "";
/// <summary>
/// Store clamps HistoryLimit to 10–1000 and HistoryDays to 1–365.
/// </summary>
public int HistoryLimit { get; set; } = 100;
public int HistoryDays { get; set; } = 30;
public List<ColourPalette> CustomPalettes { get; set; } = [];
public string ActivePalette { get; set; } = "Standard";
public List<string> RecentColours { get; set; } = [];
public bool OpenEditor { get; set; }
public bool SeasonalIcons { get; set; }
public string IconStyle { get; set; } = "teal";
public string IconCalendarRegion { get; set; } = "za";
public List<string> IconObservances { get; set; } = [];
public string IconOverrideDate { get; set; } = "";
/// <summary>Constants rather than properties, so they are not written to settings.json.</summary>
public const string FollowTheme = "Follow theme", NoOverride = "";
/// <summary>
/// Store keeps only 3 or 5 and turns any other value into 0.
/// </summary>
public int DelaySeconds { get; set; }
/// <summary>
/// Default text matches FollowTheme; Store resets anything other than "Follow theme", "Light" or
/// "Dark" to it.
/// </summary>
public string CanvasBackground { get; set; } = "Follow theme";
public string ThemeId { get; set; } = "obsidian";
public string Colour { get; set; } = "#EF4444";
public double Stroke { get; set; } = 4;
public string AreaKey { get; set; } = "1";
public string WindowKey { get; set; } = "2";
public string FullKey { get; set; } = "3";
/// <summary>
/// Most recent first, at most 30 entries, maintained by Store.Remember.
/// </summary>
public List<string> Recent { get; set; } = [];
}
public sealed class Store
{
/// <summary>
/// Creates the data folder, checks it is writable, loads settings, runs the migration, then
/// normalises each field. Exceptions from the folder or probe steps are not caught, so construction
/// fails there.
/// </summary>
public Store()
{
Directory.CreateDirectory(DataPath);
// Writing and deleting a probe file throws early if the data folder cannot be written.
string probe=Path.Combine(DataPath,".write-test");File.WriteAllText(probe,"test");File.Delete(probe);
if(File.Exists(SettingsFile))
{
// A literal JSON null deserialises to null and falls back to defaults. On any read or parse
// failure the file is copied to a timestamped ".invalid-" backup, the defaults from the Settings
// initialiser stay in place, and LoadWarning is set.
try{Settings=JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsFile))??new();}
catch{File.Copy(SettingsFile,SettingsFile+".invalid-"+DateTime.Now.ToString("yyyyMMddHHmmss"),true);LoadWarning="The settings file could not be read. Defaults loaded; a backup was kept in Data.";}
}
// Saves immediately only when the migration actually ran, so the version bump is written once.
if(Settings.MigrateCapturePreferences())Save();
// A theme or palette stored under this older identifier, compared ignoring case, is mapped to its
// current name.
const string legacyElectric="automate";
if(string.Equals(Settings.ThemeId,legacyElectric,StringComparison.OrdinalIgnoreCase))Settings.ThemeId="electric";
if(string.Equals(Settings.ActivePalette,legacyElectric,StringComparison.OrdinalIgnoreCase))Settings.ActivePalette="Jalralia Electric";
Settings.PreferredName=new string((Settings.PreferredName??"").Trim().Where(c=>!char.IsControl(c)).Take(40).ToArray());
string[] tones=["Friendly","Playful","Professional"];if(!tones.Contains(Settings.GreetingTone))Settings.GreetingTone="Friendly";
// The ??= must run before the filter below, which would throw on a null list.
Settings.IconStyle=IconCalendar.Get(Settings.IconStyle).Id;Settings.IconObservances??=[];
// Keeps only observance ids matching a style after the first six in IconCalendar.Styles, and drops
// duplicates.
Settings.IconObservances=[..Settings.IconObservances.Where(static x=>IconCalendar.Styles.Skip(6).Any(s=>s.Id==x)).Distinct()];
if(Settings.IconCalendarRegion!="india")Settings.IconCalendarRegion="za";
// JSON nulls for these lists would otherwise reach later code as null.
Settings.Recent??=[];Settings.CustomPalettes??=[];Settings.RecentColours??=[];Settings.HistoryLimit=Math.Clamp(Settings.HistoryLimit,10,1000);Settings.HistoryDays=Math.Clamp(Settings.HistoryDays,1,365);
Settings.ThemeId=ThemeCatalog.Get(Settings.ThemeId).Id;
string[] backgrounds=["Follow theme","Light","Dark"];if(!backgrounds.Contains(Settings.CanvasBackground))Settings.CanvasBackground="Follow theme";
Settings.DelaySeconds=Settings.DelaySeconds is 3 or 5?Settings.DelaySeconds:0;
Settings.ToolbarTools=Settings.ToolbarTools is null?null:ToolbarLayout.Resolve(Settings.ToolbarTools).ToList();
string[] widgetModes=["area","window","full"];if(!widgetModes.Contains(Settings.WidgetMode))Settings.WidgetMode="area";
// Any format other than exactly "JPEG" (case-sensitive) becomes PNG, and Stroke is clamped to
// 1–20.
if(Settings.ExportFormat!="JPEG")Settings.ExportFormat="PNG";Settings.JpegQuality=Math.Clamp(Settings.JpegQuality,1,100);Settings.Stroke=Math.Clamp(Settings.Stroke,1,20);
// Any exception while parsing the colour string, including a null value, resets it to the default
// red.
try{_=(System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Settings.Colour);}catch{Settings.Colour="#EF4444";}
// A missing or empty folder falls back to Captures inside the data folder, which is then created.
if(!Directory.Exists(Settings.SaveFolder))Settings.SaveFolder=Path.Combine(DataPath,"Captures");
Directory.CreateDirectory(Settings.SaveFolder);
Usage=new(DataPath);
}
/// <summary>
/// The initialiser runs before the constructor body, so DataPath is already set when the
/// constructor uses it.
/// </summary>
public string DataPath { get; } = AppPaths.DataDirectory;
public Jalralia.Core.UsageRepository Usage { get; private set; }
public Preferences Settings { get; private set; } = new();
public string? LoadWarning { get; private set; }
string SettingsFile => Path.Combine(DataPath,"settings.json");
/// <summary>
/// Writes to a .tmp file and then moves it over settings.json, so a failed serialisation or write
/// leaves the previous file in place.
/// </summary>
public void Save(){string tmp=SettingsFile+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(Settings,new JsonSerializerOptions{WriteIndented=true}));File.Move(tmp,SettingsFile,true);}
public string ExportFolder=>Settings.PinExportFolder?Settings.PinnedExportFolder:Settings.SaveFolder;
/// <summary>
/// Removes any case-insensitive duplicate, puts the path first and trims to 30 entries, so
/// remembering "a" with [b, A] gives [a, b]. It then points SaveFolder at the file's directory and
/// saves.
/// </summary>
public void Remember(string path){Settings.Recent.RemoveAll(p=>string.Equals(p,path,StringComparison.OrdinalIgnoreCase));Settings.Recent.Insert(0,path);Settings.Recent=Settings.Recent.Take(30).ToList();Settings.SaveFolder=Path.GetDirectoryName(path)!;Save();}
}
