/*
 * Sets up the application's themed WPF look and provides small factories for themed controls.
 * ApplyTheme loads a palette, pushes each colour into a fixed set of shared brushes through
 * bindings, and registers those brushes as application resources. Its first call also installs
 * implicit styles and templates for buttons, text boxes, list and combo items, combo boxes and
 * tooltips. The brushes are only recoloured and never replaced, so both controls that hold them
 * directly and templates that look them up by resource key follow later theme changes. Click
 * handlers built here route exceptions through Error, which logs them and shows a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;
using Jalralia.Core;

namespace Jalralia;

public static class Ui
{
 /// <summary>
 /// Becomes true after the first ApplyTheme, so InstallStyles runs once and Theme knows whether a
 /// palette has been applied yet.
 /// </summary>
 static bool stylesReady;
 /// <summary>
 /// Replaced by ApplyTheme. SetCanvasBackground and later calls read the current palette from here.
 /// </summary>
 public static ThemePalette Palette { get; private set; } = ThemeCatalog.Get(null);
 /// <summary>
 /// Shared brush instances that styles, templates and windows all hold. They are created with new()
 /// and stay modifiable, because ApplyTheme binds their Color property rather than swapping in new
 /// brushes.
 /// </summary>
 public static readonly SolidColorBrush SurfaceBase = new(), Panel=new(), Elevated=new(), Ink=new(), Muted=new(), Line=new(), CanvasBrush = new(), AccentBrush=new(), AccentInk=new(), Selection=new();
 public static Color Accent => AccentBrush.Color;
 /// <summary>
 /// Always one of "Light", "Dark" or "Follow theme". It is remembered so that ApplyTheme can
 /// reapply it after recolouring the canvas brush.
 /// </summary>
 static string canvasBackground = "Follow theme";
 /// <summary>
 /// Any input other than exactly "Light" or "Dark", including null, becomes "Follow theme". Before
 /// the first ApplyTheme, CanvasBrush has no ThemeColour, so only the choice is stored; ApplyTheme
 /// applies it later. For example, "Dark" sets the fixed dark value, while "Follow theme" uses
 /// Palette.Canvas.
 /// </summary>
 public static void SetCanvasBackground(string? choice)
 {
  canvasBackground = choice is "Light" or "Dark" ? choice : "Follow theme";
  if (colours.TryGetValue(CanvasBrush, out var colour)) colour.Value = (Color)ColorConverter.ConvertFromString(canvasBackground == "Light" ? "#E8EDF4" : canvasBackground == "Dark" ? "#111722" : Palette.Canvas);
 }
 /// <summary>
 /// Observable holder for one brush colour. The brush's ColorProperty is bound to Value, so each
 /// assignment raises PropertyChanged and the binding copies the colour into the brush. It raises
 /// the event even when the new colour equals the old one.
 /// </summary>
 sealed class ThemeColour : System.ComponentModel.INotifyPropertyChanged
 {
  Color current;
  public Color Value
  {
   get => current;
   set
   {
    current = value;
    PropertyChanged?.Invoke(this, new(nameof(Value)));
   }
  }
  public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
 }

 /// <summary>
 /// Maps each shared brush to its holder. An entry's presence means the binding is already in
 /// place, and entries are added lazily by ApplyTheme.
 /// </summary>
 static readonly Dictionary<SolidColorBrush, ThemeColour> colours = new();
 /// <summary>
 /// Needs Application.Current to exist, since the brushes are written into its resources without a
 /// null check.
 /// </summary>
 public static void ApplyTheme(string? id)
 {
  Palette=ThemeCatalog.Get(id);
  // Each tuple holds a resource key, the shared brush and the palette's colour string. The keys
  // match the DynamicResource names used in the templates below; note that the "Surface" key holds
  // the Panel brush.
  foreach (var (resource, brush, value) in new[] {
   ("SurfaceBase", SurfaceBase, Palette.Background), ("Surface", Panel, Palette.Surface),
   ("Elevated", Elevated, Palette.Elevated), ("Ink", Ink, Palette.Text), ("Muted", Muted, Palette.Muted),
   ("Line", Line, Palette.Border), ("Canvas", CanvasBrush, Palette.Canvas), ("Accent", AccentBrush, Palette.Accent),
   ("AccentInk", AccentInk, Palette.AccentText), ("Selection", Selection, Palette.Selection)
  })
  {
   // On the first call for a brush, this creates the holder and binds the brush to it. Later calls
   // reach only the Value assignment, so no binding is ever doubled.
   if (!colours.TryGetValue(brush, out var colour))
   {
    colour = new();
    colours.Add(brush, colour);
    System.Windows.Data.BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, new Binding(nameof(ThemeColour.Value)) { Source = colour });
   }
   colour.Value = (Color)ColorConverter.ConvertFromString(value);
   // The same instance is stored each time, so DynamicResource lookups and direct holders see one
   // brush.
   Application.Current.Resources[resource] = brush;
  }
  // The loop has just set CanvasBrush to Palette.Canvas. Reapplying the stored choice keeps a
  // Light or Dark override across theme changes.
  SetCanvasBackground(canvasBackground);
  // Styles are installed once only. Their setters and templates refer to the shared brushes, so
  // later recolouring reaches them without reinstalling.
  if (!stylesReady)
   InstallStyles();
  stylesReady = true;
 }
 /// <summary>
 /// Lazily applies the current palette when no theme has been applied yet, then gives the window
 /// the shared brushes so it recolours along with the theme.
 /// </summary>
 public static void Theme(Window w){if(!stylesReady)ApplyTheme(Palette.Id);
  w.Background=SurfaceBase; w.Foreground=Ink; w.Icon=Brand.WindowIcon(); w.FontFamily=new("Segoe UI"); w.FontSize=13;
  w.UseLayoutRounding=true; w.SnapsToDevicePixels=true;
 }
 /// <summary>
 /// Each style is stored under its control type, which makes it the implicit style for every
 /// control of that type without its own Style. Setters use the shared brush instances, and the
 /// XAML templates use DynamicResource keys registered by ApplyTheme.
 /// </summary>
 static void InstallStyles()
 {var buttonStyle=new Style(typeof(Button));
  buttonStyle.Setters.Add(new Setter(Control.BackgroundProperty,Panel));
  buttonStyle.Setters.Add(new Setter(Control.ForegroundProperty,Ink));
  buttonStyle.Setters.Add(new Setter(Control.BorderBrushProperty,Line));
  buttonStyle.Setters.Add(new Setter(Control.BorderThicknessProperty,new Thickness(1)));
  buttonStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(13,9,13,9)));
  buttonStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(3)));
  buttonStyle.Setters.Add(new Setter(FrameworkElement.CursorProperty,Cursors.Hand));
  // When several triggers set the same property, the one declared last wins. A pressed button
  // under the mouse therefore gets opacity 0.72, not 0.88, and a disabled one gets 0.65.
  buttonStyle.Setters.Add(new Setter(Control.TemplateProperty,(ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='{x:Type Button}' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
          <Border x:Name='Chrome' CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}'>
            <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center' RecognizesAccessKey='True'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Chrome' Property='BorderBrush' Value='{DynamicResource Accent}'/><Setter TargetName='Chrome' Property='Opacity' Value='0.88'/></Trigger>
            <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Chrome' Property='BorderBrush' Value='{DynamicResource Accent}'/><Setter TargetName='Chrome' Property='BorderThickness' Value='2'/></Trigger>
            <Trigger Property='IsPressed' Value='True'><Setter TargetName='Chrome' Property='Opacity' Value='0.72'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Chrome' Property='Opacity' Value='0.65'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>")));
  Application.Current.Resources[typeof(Button)]=buttonStyle;
  var textBoxStyle=new Style(typeof(TextBox));
  textBoxStyle.Setters.Add(new Setter(Control.BackgroundProperty,Panel));
  // CaretBrush is set to Ink so the caret stays visible against the Panel background in any
  // palette.
  textBoxStyle.Setters.Add(new Setter(Control.ForegroundProperty,Ink)); textBoxStyle.Setters.Add(new Setter(Control.BorderBrushProperty,Line)); textBoxStyle.Setters.Add(new Setter(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty,Ink)); textBoxStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8)));
  Application.Current.Resources[typeof(TextBox)]=textBoxStyle;
  var listItemStyle=new Style(typeof(ListBoxItem));listItemStyle.Setters.Add(new Setter(Control.ForegroundProperty,Ink));listItemStyle.Setters.Add(new Setter(Control.BackgroundProperty,Panel));
  // A selected row takes the Selection background via its trigger, which overrides the
  // template-bound Background. Hovering adds a 1-pixel Accent border.
  listItemStyle.Setters.Add(new Setter(Control.TemplateProperty,(ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='{x:Type ListBoxItem}' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><Border x:Name='Row' Background='{TemplateBinding Background}' CornerRadius='5' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}'/></Border><ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter TargetName='Row' Property='Background' Value='{DynamicResource Selection}'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Row' Property='BorderBrush' Value='{DynamicResource Accent}'/><Setter TargetName='Row' Property='BorderThickness' Value='1'/></Trigger></ControlTemplate.Triggers></ControlTemplate>")));
  Application.Current.Resources[typeof(ListBoxItem)]=listItemStyle;
  var itemStyle=new Style(typeof(ComboBoxItem));itemStyle.Setters.Add(new Setter(Control.ForegroundProperty,Ink));
  // Highlighted (keyboard or mouse) and selected items share the Selection background. Other items
  // stay transparent, over the popup's Surface border.
  itemStyle.Setters.Add(new Setter(Control.TemplateProperty,(ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='{x:Type ComboBoxItem}' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
        <Border x:Name='Item' Background='Transparent' Padding='12,8' CornerRadius='5'><ContentPresenter/></Border>
        <ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Item' Property='Background' Value='{DynamicResource Selection}'/></Trigger>
        <Trigger Property='IsSelected' Value='True'><Setter TargetName='Item' Property='Background' Value='{DynamicResource Selection}'/></Trigger></ControlTemplate.Triggers></ControlTemplate>")));
  Application.Current.Resources[typeof(ComboBoxItem)]=itemStyle;
  // The d suffix makes 36 a double, matching MinHeight's property type; a boxed int would be
  // refused by the setter.
  var choiceStyle=new Style(typeof(ComboBox));choiceStyle.Setters.Add(new Setter(Control.ForegroundProperty,Ink));choiceStyle.Setters.Add(new Setter(Control.BackgroundProperty,Panel));choiceStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(10,8,10,8)));choiceStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty,36d));
  // The ToggleButton's IsChecked is bound two-way to IsDropDownOpen, and ClickMode Press opens the
  // list on mouse down. PART_EditableTextBox and PART_Popup are the part names ComboBox looks for.
  // The text box stays collapsed unless IsEditable is set, and the popup is at least as wide as
  // the combo box, scrolling past 280 pixels.
  choiceStyle.Setters.Add(new Setter(Control.TemplateProperty,(ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='{x:Type ComboBox}' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
        <Grid>
          <ToggleButton Foreground='{DynamicResource Ink}' Focusable='False' ClickMode='Press' IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'>
            <ToggleButton.Template><ControlTemplate TargetType='{x:Type ToggleButton}'>
              <Border x:Name='ToggleChrome' Background='{DynamicResource Surface}' BorderBrush='{DynamicResource Line}' BorderThickness='1' CornerRadius='7'>
                <ContentPresenter/>
              </Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='ToggleChrome' Property='BorderBrush' Value='{DynamicResource Accent}'/></Trigger></ControlTemplate.Triggers>
            </ControlTemplate></ToggleButton.Template>
            <Grid><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='26'/></Grid.ColumnDefinitions>
              <ContentPresenter x:Name='ChoiceDisplay' TextElement.Foreground='{DynamicResource Ink}' Margin='10,7,6,7' Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}' VerticalAlignment='Center' HorizontalAlignment='Left'/>
              <TextBlock Grid.Column='1' Text='⌄' Foreground='{DynamicResource Muted}' HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Grid>
          </ToggleButton>
          <TextBox x:Name='PART_EditableTextBox' Visibility='Collapsed' IsReadOnly='{TemplateBinding IsReadOnly}' Foreground='{DynamicResource Ink}' Background='{DynamicResource Surface}' CaretBrush='{DynamicResource Ink}' Margin='4,2,28,2' Padding='6,3' VerticalContentAlignment='Center'/>
          <Popup x:Name='PART_Popup' Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False' PopupAnimation='Fade'>
            <Border Background='{DynamicResource Surface}' BorderBrush='{DynamicResource Line}' BorderThickness='1' CornerRadius='7' Padding='4' MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}'>
              <ScrollViewer MaxHeight='280' CanContentScroll='True' VerticalScrollBarVisibility='Auto'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Contained'/></ScrollViewer>
            </Border>
          </Popup>
        </Grid><ControlTemplate.Triggers><Trigger Property='IsEditable' Value='True'><Setter TargetName='ChoiceDisplay' Property='Visibility' Value='Hidden'/><Setter TargetName='PART_EditableTextBox' Property='Visibility' Value='Visible'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.65'/></Trigger></ControlTemplate.Triggers>
        </ControlTemplate>")));
  Application.Current.Resources[typeof(ComboBox)]=choiceStyle;
  var tipStyle=new Style(typeof(ToolTip));tipStyle.Setters.Add(new Setter(Control.BackgroundProperty,Panel));tipStyle.Setters.Add(new Setter(Control.ForegroundProperty,Ink));tipStyle.Setters.Add(new Setter(Control.BorderBrushProperty,Line));Application.Current.Resources[typeof(ToolTip)]=tipStyle;
  ThemeControlStyles.Install();
 }
 /// <summary>
 /// The tooltip defaults to the text. The automation name is set to the text, so the button keeps
 /// an accessible name even when Action replaces Content with a panel. An exception thrown by the
 /// action goes to Error instead of escaping the click handler.
 /// </summary>
 public static Button Button(string text,Action action,string? tip=null){var b=new Button{Content=text,ToolTip=tip??text,HorizontalContentAlignment=HorizontalAlignment.Left};AutomationProperties.SetName(b,text);b.Click+=(_,_)=>{try{action();}catch(Exception ex){Error(ex);}};return b;}
 /// <summary>
 /// The canvas menu's entry: like Button, an exception from the action is reported through Error
 /// instead of reaching the dispatcher. The gesture is only shown; the editor's keys handle it.
 /// </summary>
 public static void AddItem(this ContextMenu menu,string header,Action action,bool enabled=true,string? gesture=null){var item=new MenuItem{Header=header,IsEnabled=enabled,InputGestureText=gesture??""};item.Click+=(_,_)=>{try{action();}catch(Exception ex){Error(ex);}};menu.Items.Add(item);}
 /// <summary>
 /// Built through Button for its tooltip, automation name and error handling, then Content is
 /// replaced with an icon followed by the text. For primary buttons the icon uses AccentInk, to
 /// contrast with the accent background that Primary sets.
 /// </summary>
 public static Button Action(string icon,string text,Action action,bool primary=false,string? tip=null)
 {var b=Button(text,action,tip);var panel=new StackPanel{Orientation=Orientation.Horizontal};panel.Children.Add(Icon(icon,primary?AccentInk:Ink));panel.Children.Add(new TextBlock{Text=text,Margin=new(8,0,0,0),VerticalAlignment=VerticalAlignment.Center});b.Content=panel;if(primary)Primary(b);return b;}
 /// <summary>
 /// These are local values, which override the implicit style's setters. Since they are the shared
 /// brushes, the button still follows theme changes.
 /// </summary>
 public static void Primary(Button b){b.Background=AccentBrush;b.Foreground=AccentInk;b.BorderBrush=AccentBrush;b.FontWeight=FontWeights.SemiBold;}
 /// <summary>
 /// Switches one button between the selected look and the normal look. Calling it with false
 /// restores the same brushes the implicit style uses.
 /// </summary>
 public static void Selected(Button b,bool selected){b.Background=selected?Selection:Panel;b.Foreground=selected?AccentBrush:Ink;b.BorderBrush=selected?AccentBrush:Line;}
 /// <summary>
 /// Prefers FluentIcons geometry, which is drawn filled. The "F1 " prefix selects the Nonzero fill
 /// rule in path markup. Otherwise the icon falls back to the built-in stroked outlines below. In
 /// both cases the stroke argument, or Ink by default, gives the colour, and Stretch Uniform scales
 /// the geometry into 18 by 18.
 /// </summary>
 public static FrameworkElement Icon(string name,Brush? stroke=null)
 {var data=FluentIcons.Path(name);
  if(data!=null)return new Path{Data=System.Windows.Media.Geometry.Parse("F1 "+data),Fill=stroke??Ink,Width=18,Height=18,Stretch=Stretch.Uniform,VerticalAlignment=VerticalAlignment.Center};
  // Matched by exact, case-sensitive name. Any name not listed, such as "Lasso", gets a plain
  // square outline.
  var icon=name switch{
   "Smart select"=>"M4,21 L17,8 M14,5 L15,2 M19,6 L22,5 M18,12 L21,14 M9,5 L7,2 M3,10 L6,11","Callout"=>"M3,3 L21,3 L21,16 L12,16 L6,22 L6,16 L3,16 Z","Pen"=>"M3,21 L5,14 L17,2 L22,7 L10,19 Z M5,14 L10,19","Line"=>"M3,21 L21,3","Eraser"=>"M3,15 L14,3 L22,11 L12,21 L8,21 Z M7,11 L16,19",
   "Area select"=>"M3,8 L3,3 L8,3 M16,3 L21,3 L21,8 M21,16 L21,21 L16,21 M8,21 L3,21 L3,16",
   "region"=>"M3,8 L3,3 L8,3 M16,3 L21,3 L21,8 M21,16 L21,21 L16,21 M8,21 L3,21 L3,16 M8,8 L16,8 L16,16 L8,16 Z",
   "window"=>"M3,4 L21,4 L21,20 L3,20 Z M3,8 L21,8","screen"=>"M2,3 L22,3 L22,17 L2,17 Z M8,22 L16,22 M12,17 L12,22","Select / move"=>"M5,2 L5,20 L10,15 L14,22 L17,20 L13,14 L20,13 Z","Arrow"=>"M3,21 L21,3 M11,3 L21,3 L21,13","Rectangle"=>"M3,5 L21,5 L21,19 L3,19 Z","Ellipse"=>"M12,3 A9,9 0 1 0 12,21 A9,9 0 1 0 12,3","Text"=>"M3,4 L21,4 M12,4 L12,21 M7,21 L17,21","Highlight"=>"M4,15 L14,3 L21,9 L11,21 L4,21 Z M5,14 L13,21","Step"=>"M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 M9,9 L12,6 L12,18 M9,18 L15,18",
   "Redact"=>"M3,5 L21,5 L21,19 L3,19 Z M5,8 L19,8 M5,11 L19,11 M5,14 L19,14 M5,17 L19,17",
   "Blur"=>"M4,5 L8,5 M12,5 L16,5 M20,5 L21,5 M3,10 L6,10 M10,10 L14,10 M18,10 L21,10 M4,15 L8,15 M12,15 L16,15 M20,15 L21,15 M3,20 L6,20 M10,20 L14,20 M18,20 L21,20",
   "Crop"=>"M6,2 L6,18 L22,18 M2,6 L18,6 L18,22","copy"=>"M8,8 L21,8 L21,21 L8,21 Z M16,8 L16,3 L3,3 L3,16 L8,16","save"=>"M4,3 L18,3 L21,6 L21,21 L3,21 L3,3 Z M7,3 L7,9 L17,9 L17,3 M7,21 L7,14 L17,14 L17,21","undo"=>"M8,4 L3,9 L8,14 M3,9 L15,9 C23,9 23,21 15,21","redo"=>"M16,4 L21,9 L16,14 M21,9 L9,9 C1,9 1,21 9,21","open"=>"M3,19 L3,5 L10,5 L13,8 L22,8 L18,19 Z M3,11 L21,11","settings"=>"M12,3 L15,6 L20,6 L20,11 L22,14 L18,18 L13,18 L10,21 L6,18 L6,13 L3,10 L6,6 L10,6 Z M12,9 A3,3 0 1 0 12,15 A3,3 0 1 0 12,9",
   "delete"=>"M3,6 L21,6 M8,6 L8,3 L16,3 L16,6 M6,6 L7,21 L17,21 L18,6 M10,10 L10,17 M14,10 L14,17","rotate"=>"M19,8 A8,8 0 1 0 20,16 M19,2 L19,8 L13,8","resize"=>"M3,10 L3,3 L10,3 M3,3 L10,10 M21,14 L21,21 L14,21 M21,21 L14,14",_=>"M4,4 L20,4 L20,20 L4,20 Z"};
  return new Path{Data=System.Windows.Media.Geometry.Parse(icon),Stroke=stroke??Ink,StrokeThickness=1.65,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,Width=18,Height=18,Stretch=Stretch.Uniform,VerticalAlignment=VerticalAlignment.Center};
 }
 public static TextBlock Label(string text,double size=13)=>new(){Text=text,FontSize=size,Margin=new(5),TextWrapping=TextWrapping.Wrap};
 public static TextBlock Caption(string text)=>new(){Text=text,Foreground=Muted,FontSize=12,Margin=new(5),TextWrapping=TextWrapping.Wrap};
 /// <summary>
 /// Background and border are the shared brushes, so a card recolours with the theme.
 /// </summary>
 public static Border Card(UIElement content,Thickness? margin=null)=>new(){Background=Panel,BorderBrush=Line,BorderThickness=new(1),CornerRadius=new(12),Padding=new(16),Margin=margin??new(5),Child=content};
 /// <summary>
 /// Logs the full exception text, including the stack trace, but shows only Message. The dialog's
 /// owner is the active visible window, or null when none is found or there is no Application.
 /// </summary>
 public static void Error(Exception ex){StartupLog.Record(ex.ToString());Dialogs.Error(Application.Current?.Windows.Cast<Window>().FirstOrDefault(w=>w.IsActive && w.IsVisible),ex.Message);}
 /// <summary>
 /// Reads a numeric field in the invariant culture, the culture the fields display their values
 /// in; NaN, infinity and values outside min..max (inclusive) are refused.
 /// </summary>
 public static bool Number(string text,double min,double max,out double value)=>double.TryParse(text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out value)&&double.IsFinite(value)&&value>=min&&value<=max;
 /// <summary>
 /// Shows a modal prompt. It returns the box's text after Apply, and null after Cancel, Escape or
 /// closing the window, since ShowDialog then does not return true.
 /// </summary>
 public static string? Ask(Window? owner,string title,string label,string initial="")
 {var w=new Window{Owner=owner,Title=title,Width=460,Height=270,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner};Theme(w);var p=new StackPanel{Margin=new(20)};p.Children.Add(Label(label,15));
  // AcceptsReturn lets Enter add a new line inside the box, so a multi-line answer can be typed
  // there.
  var input=new TextBox{Text=initial,Margin=new(4,12,4,12),Padding=new(10),Height=65,AcceptsReturn=true,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  p.Children.Add(input);var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
  // Setting DialogResult closes the modal window. IsCancel makes Escape act as Cancel.
  var cancel=Button("Cancel",()=>w.DialogResult=false);cancel.IsCancel=true;actions.Children.Add(cancel);
  // Focusing and selecting all on Loaded means that typing immediately replaces the initial text.
  var ok=Button("Apply",()=>w.DialogResult=true);Primary(ok);ok.IsDefault=true;actions.Children.Add(ok);p.Children.Add(actions);w.Content=p;w.Loaded+=(_,_)=>{input.Focus();input.SelectAll();};return w.ShowDialog()==true?input.Text:null;}
}
