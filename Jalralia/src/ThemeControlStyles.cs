using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Jalralia;

/// <summary>
/// Implicit styles for the control types the windows use beyond those Ui.InstallStyles covers.
/// The stock templates draw boxes, menus and tabs in fixed light colours that become unreadable on
/// the dark themes. Setters take the shared theme brushes and the templates use the DynamicResource
/// keys that Ui.ApplyTheme publishes, so both follow a live theme change.
/// </summary>
public static class ThemeControlStyles
{
    /// <summary>
    /// Called once, as the last step of Ui.InstallStyles, after ApplyTheme has bound the brushes.
    /// </summary>
    public static void Install()
    {
        // The transparent grid background makes the gap between box and label clickable too. The
        // tick and accent fill show only when IsChecked is true, so an indeterminate (null) box
        // looks unchecked. Later triggers win, so a checked box keeps its accent border even while
        // focused.
        Add(typeof(CheckBox), @"<Grid Background='Transparent'><Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
            <Border x:Name='Box' Width='18' Height='18' CornerRadius='4' Background='{DynamicResource Surface}' BorderBrush='{DynamicResource Muted}' BorderThickness='1.5' VerticalAlignment='Center'>
              <Path x:Name='Tick' Data='M0,3.5 L3,6.5 L8,0.5' Stroke='{DynamicResource AccentInk}' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' HorizontalAlignment='Center' VerticalAlignment='Center' Visibility='Collapsed'/>
            </Border>
            <ContentPresenter Grid.Column='1' Margin='8,0,0,0' VerticalAlignment='Center' RecognizesAccessKey='True'/></Grid>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Box' Property='BorderBrush' Value='{DynamicResource Accent}'/></Trigger>
              <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Box' Property='BorderBrush' Value='{DynamicResource Accent}'/><Setter TargetName='Box' Property='BorderThickness' Value='2'/></Trigger>
              <Trigger Property='IsChecked' Value='True'><Setter TargetName='Box' Property='Background' Value='{DynamicResource Accent}'/><Setter TargetName='Box' Property='BorderBrush' Value='{DynamicResource Accent}'/><Setter TargetName='Tick' Property='Visibility' Value='Visible'/></Trigger>
              <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.55'/></Trigger>
            </ControlTemplate.Triggers>",
            (Control.ForegroundProperty, Ui.Ink));
        // Shared size groups line up the icon and shortcut columns of every item in one menu.
        Add(typeof(ContextMenu), @"<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' Padding='{TemplateBinding Padding}'>
              <ScrollViewer Focusable='False' VerticalScrollBarVisibility='Auto'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Cycle'/></ScrollViewer></Border>",
            (Control.BackgroundProperty, Ui.Panel), (Control.ForegroundProperty, Ui.Ink), (Control.BorderBrushProperty, Ui.Line),
            (Control.PaddingProperty, new Thickness(4)), (Grid.IsSharedSizeScopeProperty, true));
        // One template serves plain, checkable and submenu items; PART_Popup is the name MenuItem
        // looks up to open a submenu such as the editor's "Canvas background".
        Add(typeof(MenuItem), @"<Border x:Name='Row' Background='Transparent' CornerRadius='5' Padding='{TemplateBinding Padding}'><Grid>
              <Grid.ColumnDefinitions><ColumnDefinition Width='Auto' SharedSizeGroup='MenuGlyph'/><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto' SharedSizeGroup='MenuGesture'/><ColumnDefinition Width='16'/></Grid.ColumnDefinitions>
              <Grid MinWidth='18' Margin='0,0,8,0' VerticalAlignment='Center'>
                <ContentPresenter x:Name='Glyph' ContentSource='Icon' HorizontalAlignment='Center' VerticalAlignment='Center'/>
                <TextBlock x:Name='Tick' Text='✓' FontWeight='Bold' Foreground='{DynamicResource Accent}' HorizontalAlignment='Center' VerticalAlignment='Center' Visibility='Collapsed'/>
              </Grid>
              <ContentPresenter Grid.Column='1' ContentSource='Header' RecognizesAccessKey='True' VerticalAlignment='Center'/>
              <TextBlock Grid.Column='2' Text='{TemplateBinding InputGestureText}' Foreground='{DynamicResource Muted}' Margin='24,0,0,0' VerticalAlignment='Center'/>
              <TextBlock x:Name='Arrow' Grid.Column='3' Text='›' HorizontalAlignment='Right' VerticalAlignment='Center' Visibility='Collapsed'/>
              <Popup x:Name='PART_Popup' Placement='Right' HorizontalOffset='6' IsOpen='{Binding IsSubmenuOpen, RelativeSource={RelativeSource TemplatedParent}}' AllowsTransparency='True' Focusable='False' PopupAnimation='Fade'>
                <Border Background='{DynamicResource Surface}' BorderBrush='{DynamicResource Line}' BorderThickness='1' Padding='4' Grid.IsSharedSizeScope='True'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Cycle'/></Border>
              </Popup></Grid></Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Row' Property='Background' Value='{DynamicResource Selection}'/></Trigger>
              <Trigger Property='IsChecked' Value='True'><Setter TargetName='Tick' Property='Visibility' Value='Visible'/><Setter TargetName='Glyph' Property='Visibility' Value='Hidden'/></Trigger>
              <Trigger Property='Role' Value='SubmenuHeader'><Setter TargetName='Arrow' Property='Visibility' Value='Visible'/></Trigger>
              <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.5'/></Trigger>
            </ControlTemplate.Triggers>",
            (Control.ForegroundProperty, Ui.Ink), (Control.PaddingProperty, new Thickness(8, 6, 10, 6)));
        // Menus give their separators the style stored under SeparatorStyleKey, not the implicit one.
        Application.Current.Resources[MenuItem.SeparatorStyleKey] = Add(typeof(Separator), "<Border Height='1' Background='{DynamicResource Line}'/>",
            (FrameworkElement.MarginProperty, new Thickness(8, 4, 8, 4)));
        // The header toggle is bound two-way to IsExpanded, so clicking it opens and closes the
        // Expander, and setting IsExpanded in code turns the chevron. The content stays collapsed
        // until then and takes no space. The header is always docked on top, so ExpandDirection
        // has no effect.
        Add(typeof(Expander), @"<DockPanel>
              <ToggleButton DockPanel.Dock='Top' Cursor='Hand' Foreground='{TemplateBinding Foreground}' Content='{TemplateBinding Header}' ContentTemplate='{TemplateBinding HeaderTemplate}' IsChecked='{Binding IsExpanded, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'>
                <ToggleButton.Template><ControlTemplate TargetType='{x:Type ToggleButton}'>
                  <Border Background='Transparent' Padding='2,4'><StackPanel Orientation='Horizontal'>
                    <TextBlock x:Name='Chevron' Text='▸' Width='16' Foreground='{DynamicResource Muted}' VerticalAlignment='Center'/>
                    <ContentPresenter VerticalAlignment='Center' RecognizesAccessKey='True'/></StackPanel></Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property='IsChecked' Value='True'><Setter TargetName='Chevron' Property='Text' Value='▾'/></Trigger>
                    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Chevron' Property='Foreground' Value='{DynamicResource Accent}'/></Trigger>
                  </ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template>
              </ToggleButton>
              <ContentPresenter x:Name='ExpandSite' Margin='{TemplateBinding Padding}' Visibility='Collapsed'/></DockPanel>
            <ControlTemplate.Triggers><Trigger Property='IsExpanded' Value='True'><Setter TargetName='ExpandSite' Property='Visibility' Value='Visible'/></Trigger></ControlTemplate.Triggers>",
            (Control.ForegroundProperty, Ui.Ink));
        // PART_SelectedContentHost is the name TabControl looks up for the selected tab's content.
        Add(typeof(TabControl), @"<DockPanel KeyboardNavigation.TabNavigation='Local'>
              <TabPanel DockPanel.Dock='Top' IsItemsHost='True' Panel.ZIndex='1' KeyboardNavigation.TabIndex='1'/>
              <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='0,8,8,8'>
                <ContentPresenter x:Name='PART_SelectedContentHost' ContentSource='SelectedContent' Margin='{TemplateBinding Padding}'/></Border></DockPanel>",
            (Control.BackgroundProperty, Ui.Panel), (Control.ForegroundProperty, Ui.Ink), (Control.BorderBrushProperty, Ui.Line));
        // The 2 px bottom border is always there and only changes from transparent to the accent
        // brush when the tab is selected, so selecting a tab does not shift its header. ZIndex 2
        // lifts the selected tab above its neighbours. The content border's square top-left corner
        // lets the first tab join it.
        Add(typeof(TabItem), @"<Border x:Name='Tab' Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2' CornerRadius='6,6,0,0' Padding='{TemplateBinding Padding}' Margin='0,0,2,0'>
              <ContentPresenter ContentSource='Header' RecognizesAccessKey='True' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Tab' Property='Background' Value='{DynamicResource Elevated}'/></Trigger>
              <Trigger Property='IsSelected' Value='True'><Setter Property='Panel.ZIndex' Value='2'/><Setter TargetName='Tab' Property='Background' Value='{DynamicResource Surface}'/><Setter TargetName='Tab' Property='BorderBrush' Value='{DynamicResource Accent}'/></Trigger>
              <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.55'/></Trigger>
            </ControlTemplate.Triggers>",
            (Control.ForegroundProperty, Ui.Ink), (Control.PaddingProperty, new Thickness(14, 8, 14, 8)));
        // The stock ListBox template already binds these three, so only its white defaults change.
        Add(typeof(ListBox), null, (Control.BackgroundProperty, Ui.Panel), (Control.ForegroundProperty, Ui.Ink), (Control.BorderBrushProperty, Ui.Line));
    }

    /// <summary>
    /// Registers the style under its control type in application resources, as InstallStyles does,
    /// and returns it. A null template keeps the stock one.
    /// </summary>
    static Style Add(Type type, string? template, params (DependencyProperty Property, object Value)[] setters)
    {
        // Setters are added in the order given. Assigning a property twice leaves two setters, and
        // the later one wins.
        var style = new Style(type);
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        // The template is parsed against the WPF presentation namespace, and TargetType uses the
        // bare type name. So only built-in WPF control types resolve here. Malformed markup throws
        // while styles are installed at startup.
        if (template != null)
            style.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type " + type.Name + "}'>" + template + "</ControlTemplate>")));
        // Assigning by type replaces any style registered earlier for the same control type.
        Application.Current.Resources[type] = style;
        return style;
    }
}
