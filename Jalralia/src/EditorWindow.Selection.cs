/*
 * Builds the properties panel for pixel selections and cropping, and handles selecting, moving,
 * copying, reordering, grouping, aligning and styling annotation marks. Shared state is the pixel
 * rectangle `area`, `cropRatio` (0 means free), the id set stored on `active`, and the `marks`
 * list. Handlers that change marks generally end with Commit and then BuildProperties, so the
 * panel is rebuilt from the new state. Pixel-only handlers call BuildProperties and Refresh
 * instead. Selecting any annotation clears the pixel selection, so the two kinds are not kept at
 * the same time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Core = Jalralia.Core;
namespace Jalralia;
public sealed partial class EditorWindow
{
 void BuildSelectionProperties()
 {
  if(tool=="Crop")
  {
   // Turns the stored ratio back into a menu label, matching within 0.001. A ratio first picked as
   // "Original" later shows as a matching fixed label or as "Custom".
   string choice=cropRatio==0?"Free":Math.Abs(cropRatio-1)<.001?"1:1":Math.Abs(cropRatio-4/3.0)<.001?"4:3":Math.Abs(cropRatio-16/9.0)<.001?"16:9":"Custom";
   Choose("Aspect ratio",new[]{"Free","Original","1:1","4:3","16:9","Custom"},choice,value=>
   {
    // Free and Custom fall through to 0, and Custom then replaces it with the parsed entry. For a
    // 1920×1080 image, Original gives 1.777….
    var ratio=value switch{"Original"=>image.PixelWidth/(double)image.PixelHeight,"1:1"=>1,"4:3"=>4/3.0,"16:9"=>16/9.0,_=>0.0};
    if(value=="Custom")
    {
     // Prefills the current ratio as "r:1", so 1.5 shows as "1.5:1". In free mode it suggests
     // "3:2".
     var entered=Ui.Ask(this,"Crop ratio","Width : height, for example 3:2",cropRatio>0?cropRatio.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+":1":"3:2");
     // Cancelling the prompt leaves both the ratio and the selection unchanged.
     if(entered is null)return;
     // Both separators are accepted, so "3x2" and "3:2" each give 1.5. Invariant parsing means the
     // decimal point is always ".".
     var parts=entered.Split(':','x');
     if(parts.Length!=2||!double.TryParse(parts[0],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var width)
      ||!double.TryParse(parts[1],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var height)
      ||width<=0||height<=0||!double.IsFinite(width/height))throw new InvalidOperationException("Enter a positive width:height ratio.");
     ratio=width/height;
    }
    cropRatio=ratio;
    // An existing selection is reshaped only for a fixed ratio. Switching to Free keeps the
    // current rectangle.
    if(area is { } selected&&ratio>0)
    {var constrained=Core.SelectionMath.Constrain(Pixels(selected),ratio,image.PixelWidth,image.PixelHeight);area=new(constrained.X,constrained.Y,constrained.Width,constrained.Height);}
    BuildProperties();Refresh();
   });
   properties.Children.Add(Ui.Button("Swap orientation",()=>
   {
    // Swapping does nothing in free mode. Otherwise 16:9 (1.777…) becomes 9:16 (0.5625) and the
    // selection is reshaped to match.
    if(cropRatio>0)
    {
     cropRatio=1/cropRatio;
     if(area is { } selected)
     {var constrained=Core.SelectionMath.Constrain(Pixels(selected),cropRatio,image.PixelWidth,image.PixelHeight);area=new(constrained.X,constrained.Y,constrained.Width,constrained.Height);}
     BuildProperties();Refresh();
    }
   }));
   Check("Rule of thirds",thirds,value=>{thirds=value;Refresh();});
  }
  // The crop controls above show even without a selection. Below this point `b` is the current
  // rectangle.
  if(area is not { } b){properties.Children.Add(Ui.Caption("Drag on the image to create a selection."));return;}
  properties.Children.Add(Ui.Caption("SELECTION · PIXELS"));
  var fields=new TextBox[4];var names=new[]{"X","Y","Width","Height"};var values=new[]{b.X,b.Y,b.Width,b.Height};
  for(int i=0;i<4;i++)
  {
   var row=new DockPanel();row.Children.Add(new TextBlock{Text=names[i],Width=65,VerticalAlignment=VerticalAlignment.Center,Margin=new(5)});
   // Values are shown rounded to whole pixels.
   fields[i]=new TextBox{Text=values[i].ToString("0",System.Globalization.CultureInfo.InvariantCulture),Padding=new(5),Margin=new(3),Width=110};
   row.Children.Add(fields[i]);properties.Children.Add(row);
  }
  properties.Children.Add(Ui.Button("Set selection size",()=>
  {
   // Unparseable fields become -1, so the next check rejects them along with negative input.
   var parsed=fields.Select(t=>int.TryParse(t.Text,out var v)?v:-1).ToArray();
   if(parsed.Any(v=>v<0)||parsed[2]<1||parsed[3]<1)throw new InvalidOperationException("Enter positive width/height and non-negative X/Y.");
   // Turns position and size into two corners, for example X=10 with Width=100 gives 10 and 110,
   // within the image size.
   var sizedSelection=Core.Geometry.Selection(parsed[0],parsed[1],parsed[0]+parsed[2],parsed[1]+parsed[3],image.PixelWidth,image.PixelHeight);
   // Typed sizes are reshaped to the fixed crop ratio so the crop stays at the chosen proportion.
   if(tool=="Crop"&&cropRatio>0)sizedSelection=Core.SelectionMath.Constrain(sizedSelection,cropRatio,image.PixelWidth,image.PixelHeight);
   area=new(sizedSelection.X,sizedSelection.Y,sizedSelection.Width,sizedSelection.Height);BuildProperties();Refresh();
  }));
  properties.Children.Add(tool=="Crop"
   ?Ui.Button("Apply crop",CropArea)
   :Ui.Button("Erase selected pixels",EraseSelection));
  if(tool!="Crop")
  {
   properties.Children.Add(Ui.Button("Copy selected area",Copy));
   properties.Children.Add(Ui.Button("Grab text",GrabText));
   properties.Children.Add(Ui.Button("Save selected area",() => Images.Save(this,CopySource(),store)));
   properties.Children.Add(Ui.Button("Crop to selection",CropArea));
   properties.Children.Add(Ui.Button("Blur selection",()=>AddAreaEffect("Blur")));
   properties.Children.Add(Ui.Button("Redact selection",()=>AddAreaEffect("Redact")));
  }
  properties.Children.Add(Ui.Button("Clear / cancel",()=>{area=null;BuildProperties();Refresh();}));
 }
 /// <summary>
 /// The set lives on `active`, so assigning replaces that object's set rather than a copy held
 /// here.
 /// </summary>
 System.Collections.Generic.HashSet<Guid> selectedIds { get=>active.selectedIds; set=>active.selectedIds=value; }
  int selected
  {
   // Returns -1 when no mark or several marks are selected.
   get=>selectedIds.Count==1?marks.FindIndex(m=>selectedIds.Contains(m.Id)):-1;
   // An out-of-range index such as -1 leaves nothing selected.
   set{selectedIds.Clear();if(value>=0&&value<marks.Count)selectedIds.Add(marks[value].Id);}
  }
  Mark[] SelectedMarks=>marks.Where(m=>selectedIds.Contains(m.Id)).ToArray();

  static Core.AnnotationBox SelectionBox(Mark m, bool includeTail=false)
  {
   var b=m.Bounds;
   // The callout tail endpoint is added only on request. Moves, duplication and arranging ask for
   // it so the tail counts toward the image bounds, while selection bounds and group expansion use
   // the body alone.
   if(includeTail&&m.Tool=="Callout")b.Union(new Point(m.X2,m.Y2));
   return new(m.Id,m.GroupId,b.X,b.Y,b.Width,b.Height);
  }
  Rect? AnnotationBounds
  {
   get
   {
    var selected=SelectedMarks;if(selected.Length==0)return null;
    var bounds=Core.AnnotationSelection.Bounds(selected.Select(m=>SelectionBox(m)));
    return new Rect(bounds.X,bounds.Y,bounds.Width,bounds.Height);
   }
  }
  void SetAnnotationSelection(IEnumerable<Guid> ids)
  {
   // Every mark's box goes to Expand with the requested ids, and the result replaces the whole
   // set. An empty result leaves the pixel selection alone.
   selectedIds.Clear();selectedIds.UnionWith(Core.AnnotationSelection.Expand(marks.Select(m=>SelectionBox(m)),ids));
   if(selectedIds.Count>0){area=null;ClearPixelSelection();}
  }
  /// <summary>
  /// A plain click selects the mark with its group, but keeps the selection when the mark is
  /// already in it, so a multi-selection can be dragged. With add (Shift) the mark's whole group
  /// is toggled in or out of the selection.
  /// </summary>
  void ClickAnnotation(Mark mark,bool add)
  {
   if(!add){if(!selectedIds.Contains(mark.Id))SetAnnotationSelection(new[]{mark.Id});return;}
   // Shift-click on a selected mark removes its entire expanded group. On an unselected mark it
   // appends just the id, and SetAnnotationSelection then expands it to the group.
   var group=Core.AnnotationSelection.Expand(marks.Select(m=>SelectionBox(m)),new[]{mark.Id});
   SetAnnotationSelection(selectedIds.Contains(mark.Id)?selectedIds.Except(group).ToArray():selectedIds.Append(mark.Id).ToArray());
  }
  void MoveAnnotations(Mark[] originals,double dx,double dy)
  {
   // Boxes come from the given originals, not the current marks. Repeated calls during a drag with
   // the same originals therefore set the total offset instead of adding to it.
   var boxes=originals.Select(m=>SelectionBox(m,true));
   // One clamped offset is applied to all marks, so their layout relative to each other is kept.
   var moved=Core.AnnotationSelection.ClampMove(boxes,dx,dy,image.PixelWidth,image.PixelHeight);
   var byId=originals.ToDictionary(m=>m.Id);
   for(int i=0;i<marks.Count;i++)
    if(byId.TryGetValue(marks[i].Id,out var original))
     marks[i]=Math.Abs(moved.X)<.00001&&Math.Abs(moved.Y)<.00001?original:original.Move(moved.X,moved.Y);
   // Only the render cache is dropped here. Callers commit the move, as the X/Y range handlers do.
   renderCache=null;
  }
  void DeleteAnnotations(){if(selectedIds.Count==0)return;marks.RemoveAll(m=>selectedIds.Contains(m.Id));selectedIds.Clear();Commit();BuildProperties();}
  void DuplicateAnnotations()
  {
   // Ends any gesture in progress before the mark list changes.
   CancelGesture();
   var selected=SelectedMarks;if(selected.Length==0)return;
   var boxes=selected.Select(m=>SelectionBox(m,true));
   // Copies are offset by 16,16 px, clamped so they stay inside the image, so near an edge the
   // offset can shrink. The selection then moves to the copies.
   var moved=Core.AnnotationSelection.ClampMove(boxes,16,16,image.PixelWidth,image.PixelHeight);
   var copies=AnnotationCopies.Create(selected,moved.X,moved.Y);
   marks.AddRange(copies);SetAnnotationSelection(copies.Select(m=>m.Id));Commit();BuildProperties();
  }
  void OrderAnnotations(bool front)
  {
   var selected=SelectedMarks;if(selected.Length==0)return;
   var unselected=marks.Where(m=>!selectedIds.Contains(m.Id));
   // Relative order is kept inside both parts. With A,B,C and B selected, front gives A,C,B and
   // back gives B,A,C. An unchanged order returns without committing.
   var reordered=(front?unselected.Concat(selected):selected.Concat(unselected)).ToList();
   if(reordered.SequenceEqual(marks))return;
   marks=reordered;Commit();BuildProperties();
  }
  void GroupAnnotations(bool group)
  {
   CancelGesture();
   var selected=SelectedMarks;if(selected.Length==0||(group&&selected.Length<2))return;
   // Grouping needs at least two marks and gives them all one fresh id, while ungrouping sets
   // null. `changed` avoids a commit when every mark already matches.
   Guid? groupId=group?Guid.NewGuid():null;bool changed=false;
   for(int i=0;i<marks.Count;i++)
    if(selectedIds.Contains(marks[i].Id)&&marks[i].GroupId!=groupId){marks[i]=marks[i] with {GroupId=groupId};changed=true;}
   if(changed){Commit();BuildProperties();}
  }
  void ArrangeAnnotations(string action)
  {
    var boxes=SelectedMarks.Select(m=>SelectionBox(m,true));
    // Arrange returns a per-id offset. Offsets below 0.00001 are ignored, and nothing is committed
    // if every mark stays put.
    var deltas=Core.AnnotationSelection.Arrange(boxes,action).ToDictionary(d=>d.Id);
    bool changed=false;
    for(int i=0;i<marks.Count;i++)
      if(deltas.TryGetValue(marks[i].Id,out var delta)&&(Math.Abs(delta.X)>.00001||Math.Abs(delta.Y)>.00001))
      {marks[i]=marks[i].Move(delta.X,delta.Y);changed=true;}
    if(changed){Commit();BuildProperties();}
  }
  void BuildAggregateArrange()
  {
   var selectedForGroup=SelectedMarks;
   properties.Children.Add(Ui.Caption("Shift-click toggles annotations or groups. Drag empty canvas to select annotations. Groups move and align as one unit."));
   // Assumes a non-empty selection. `b` is captured at build time, so each slider value becomes an
   // offset from those bounds, and the rebuild that follows captures fresh bounds.
   var b=AnnotationBounds!.Value;
   Range("X (px)",0,image.PixelWidth,b.X,v=>{MoveAnnotations(SelectedMarks,v-b.X,0);Commit();BuildProperties();});
   Range("Y (px)",0,image.PixelHeight,b.Y,v=>{MoveAnnotations(SelectedMarks,0,v-b.Y);Commit();BuildProperties();});
   properties.Children.Add(Ui.Button("Group",()=>GroupAnnotations(true),"Combine selected annotations into one persistent group"));
   if(selectedForGroup.Any(m=>m.GroupId is not null))properties.Children.Add(Ui.Button("Ungroup",()=>GroupAnnotations(false)));
   // Grouped marks count once, by group id. Two grouped marks plus one loose mark make 2 entities,
   // which shows the align buttons but not distribute.
   int entities=selectedForGroup.Select(m=>m.GroupId??m.Id).Distinct().Count();
   if(entities>=2)foreach(var action in new[]{"Align left","Align centre","Align right","Align top","Align middle","Align bottom"})
    {var current=action;properties.Children.Add(Ui.Button(current,()=>ArrangeAnnotations(current)));}
   if(entities>=3)foreach(var action in new[]{"Distribute horizontally","Distribute vertically"})
    {var current=action;properties.Children.Add(Ui.Button(current,()=>ArrangeAnnotations(current)));}
   if(entities<2)properties.Children.Add(Ui.Caption("Ungroup to align members individually."));
   BuildSelectionCommands();
  }
  void BuildSelectionCommands()
  {
   properties.Children.Add(Ui.Button("Bring to front",()=>OrderAnnotations(true)));
   properties.Children.Add(Ui.Button("Send to back",()=>OrderAnnotations(false)));
   properties.Children.Add(Ui.Button("Duplicate",DuplicateAnnotations));
   properties.Children.Add(Ui.Button("Delete",Delete,"Delete selected annotations"));
  }
  void BuildStyleProperties(Mark m)
  {
   // Only styles for this mark's tool are kept, favourites first, then by name ignoring case.
   var presets=QuickStyles.Load(store).Where(s=>s.Style.Tool==m.Tool).OrderByDescending(s=>s.Favourite).ThenBy(s=>s.Name,StringComparer.OrdinalIgnoreCase).ToList();
   properties.Children.Add(Ui.Caption("QUICK STYLES"));
   var row=new WrapPanel{Margin=new(0,4,0,5)};
   // Three fixed looks are built from the current mark with only colour, width and fill replaced.
   foreach(var preview in new[]{
    m with{Colour=Color.FromRgb(0,190,180),Width=3,Fill="#FFFFFF",FillOpacity=1},
    m with{Colour=Colors.White,Width=3,Fill="#18222D",FillOpacity=1},
    m with{Colour=Color.FromRgb(35,110,235),Width=4,Fill="#DBEAFF",FillOpacity=.85}})
   {
    var chosen=preview;
    var button=Ui.Button("Apply visual style",()=>ChangeStyle(x=>QuickStyles.Apply(chosen,x,selected>=0),true),"Apply colour, fill and outline style");
    button.Width=58;button.Height=45;button.Padding=new(4);button.Content=new StylePreview(chosen);
    row.Children.Add(button);
   }
   // Only the first six presets get buttons, while the combo below lists all of them.
   foreach(var preset in presets.Take(6))
   {
    var chosen=preset;
    var button=Ui.Button(preset.Name,()=>ChangeStyle(x=>QuickStyles.Apply(chosen.Style,x,selected>=0),true),preset.Name);
    button.Width=58;button.Height=45;button.Padding=new(4);button.Content=new StylePreview(preset.Style);row.Children.Add(button);
   }
   properties.Children.Add(row);
   if(presets.Count>0)
   {
    var line=new DockPanel();
    var combo=new ComboBox{ItemsSource=presets,DisplayMemberPath="Name",SelectedIndex=0,MinWidth=120,Margin=new(3)};
    line.Children.Add(combo);properties.Children.Add(line);
    var actions=new WrapPanel();
    actions.Children.Add(Ui.Button("Apply",()=>{if(combo.SelectedItem is ToolStyle chosen)ChangeStyle(x=>QuickStyles.Apply(chosen.Style,x,selected>=0),true);}));
    // Removes every saved style with this name and tool, then rebuilds the panel.
    actions.Children.Add(Ui.Button("Remove",()=>{if(combo.SelectedItem is ToolStyle chosen){var all=QuickStyles.ForUpdate(store);all.RemoveAll(s=>s.Name==chosen.Name&&s.Style.Tool==chosen.Style.Tool);QuickStyles.Save(store,all);BuildProperties();}}));
    properties.Children.Add(actions);
   }
   properties.Children.Add(Ui.Button("Manage saved styles…",() => {new StyleManagerWindow(this,store).ShowDialog();BuildProperties();}));
   var save=Ui.Button("+",()=>SaveQuickStyle(Target),"Save current appearance as a quick style");
   // The save button joins the preview row after the row is already in the panel, so it appears
   // last.
   save.Width=44;save.Height=45;row.Children.Add(save);
  }
  void SaveQuickStyle(Mark m)
  {
   var name=Ui.Ask(this,"Save quick style","Name for this "+m.Tool.ToLowerInvariant()+" style",m.Tool+" style");
   // A cancelled or blank name saves nothing. The length limit of 60 applies after trimming.
   if(string.IsNullOrWhiteSpace(name))return;
   name=name.Trim();if(name.Length>60)throw new InvalidOperationException("Keep the style name within 60 characters.");
   QuickStyles.Create(store,name,m);BuildProperties();
  }
  void FoldProperties(string heading,int start,bool expanded)
  {
   var content=new StackPanel();
   // Moves every child from index `start` onward, in order, into the expander, which is then
   // appended at the end. Callers must record Children.Count before adding the children they want
   // folded.
   while(properties.Children.Count>start)
   {
    var child=properties.Children[start];
    properties.Children.RemoveAt(start);
    content.Children.Add(child);
   }
   properties.Children.Add(new Expander{Header=heading,Content=content,IsExpanded=expanded,Foreground=Ui.Ink,Margin=new(3,10,3,3)});
  }
}
