/*
 * Runs the editor window's commands: tool and style selection, undo history, zoom, export, closing
 * documents, image transforms, keyboard shortcuts, the tool rail, and numeric move and resize of
 * the selected annotation. Most edits go through Commit, which compares Document with
 * history.Current, records usage for new marks, pushes a snapshot, sets dirty, drops renderCache
 * and calls Refresh. Undo and Redo go back through Restore, which loads image and marks from a
 * snapshot and clears the selection. Exports draw through Flatten, whose result stays cached until
 * Commit or Restore clears it, and then RetainHistory may keep the capture in history.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Jalralia.Core;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaPath = System.Windows.Shapes.Path;
using MediaPoint = System.Windows.Point;
using MediaRectangle = System.Windows.Shapes.Rectangle;
using MediaSize = System.Windows.Size;
using SystemColor = System.Drawing.Color;
using WShapes = System.Windows.Shapes;
using WpfCursors = System.Windows.Input.Cursors;
using WpfGeometry = System.Windows.Media.Geometry;
using WpfImaging = System.Windows.Media.Imaging;
using WpfKey = System.Windows.Input.Key;
using Geometry = Jalralia.Core.Geometry;
namespace Jalralia;
public sealed partial class EditorWindow:Window{
 /// <summary>
 /// The Blur button, labelled Blur / redact in RefreshToolbar, also shows as selected while the
 /// Redact tool is active. Buttons that are not selected get a transparent border, normal weight
 /// and ink-coloured text.
 /// </summary>
 void UpdateToolSelection(){foreach(var b in toolButtons){bool on=b.Key==tool||(b.Key=="Blur"&&tool=="Redact");Ui.Selected(b.Value,on);if(!on)b.Value.BorderBrush=Brushes.Transparent;b.Value.FontWeight=on?FontWeights.SemiBold:FontWeights.Normal;if(b.Value.Content is StackPanel panel)foreach(var t in panel.Children.OfType<TextBlock>())t.Foreground=on?Ui.AccentBrush:Ui.Ink;}}
 /// <summary>
 /// The change first updates the default style for the target tool: the step style, the callout
 /// style, or the general style, and only the general style is saved. If an annotation is selected,
 /// the same change is applied to it and committed as one undo step. A callout whose fill changes
 /// goes through EnsureReadableText.
 /// </summary>
 void ChangeStyle(Func<Mark,Mark>change,bool rebuild=false){if(Target.Tool=="Step")steps.Style=change(steps.Style);else if(Target.Tool=="Callout")calloutStyle=change(calloutStyle);else{style=change(style);RememberStyle();}if(selected>=0&&selected<marks.Count){var oldMark=marks[selected];var newMark=change(oldMark);if(newMark.Tool=="Callout"&&(oldMark.Fill!=newMark.Fill||oldMark.FillOpacity!=newMark.FillOpacity))newMark=CalloutEditor.EnsureReadableText(newMark);marks[selected]=newMark;Commit();}if(rebuild)BuildProperties();}
 /// <summary>
 /// Writes every field of the general style into settings and saves the store at once, so each
 /// style change causes one write.
 /// </summary>
 void RememberStyle(){var s=store.Settings;s.Colour=Hex(style.Colour);s.Stroke=style.Width;s.RectangleRadius=style.Radius;s.ShapeFill=style.Fill;s.ShapeFillOpacity=style.FillOpacity;s.ShapeDashed=style.Dashed;s.BlurStyle=style.BlurStyle;s.BlurStrength=style.BlurStrength;store.Save();}
/// <summary>
/// Both properties forward to the active document, so the usage counters follow whichever document
/// is in front.
/// </summary>
HashSet<Guid> countedAnnotations{get=>active.countedAnnotations;set=>active.countedAnnotations=value;}int committedEdits{get=>active.committedEdits;set=>active.committedEdits=value;}
 /// <summary>
 /// Returns early when the image is the same object and the marks compare equal, so repeated calls
 /// add no history entry. The image is compared by reference, so any new bitmap counts as a change.
 /// Each mark whose Id was not in the old state is reported to usage once per document, tracked by
 /// countedAnnotations. The total number of edits is then reported.
 /// </summary>
 void Commit(){var oldState=history.Current;var newState=Document;if(ReferenceEquals(oldState.Image,newState.Image)&&oldState.Marks.SequenceEqual(newState.Marks))return;committedEdits++;foreach(var mark in newState.Marks.Where(m=>!oldState.Marks.Any(old=>old.Id==m.Id)))if(countedAnnotations.Add(mark.Id))store.Usage.Edit(mark.Tool,0,DateTime.Now);store.Usage.Edit(null,committedEdits,DateTime.Now);history.Push(newState);dirty=true;renderCache=null;Refresh();}
 /// <summary>
 /// The gesture is cancelled first so that a drag in progress cannot write into the restored state.
 /// ToList gives a new list, so later edits leave the snapshot's marks untouched. The document is
 /// marked dirty even when undo returns to the saved state.
 /// </summary>
 void Restore(Snapshot s){CancelGesture();image=s.Image;ClearPixelSelection();marks=s.Marks.ToList();area=null;selected=-1;renderCache=null;dirty=true;Refresh();BuildProperties();SetZoom();}
 void Undo()=>Restore(history.Undo());
 void Redo()=>Restore(history.Redo());
 /// <summary>
 /// The status line shows the crop selection's size when one exists and the image size otherwise.
 /// While a colour is being picked, a prompt replaces the tool name.
 /// </summary>
 void Refresh(){surface.Width=image.PixelWidth;surface.Height=image.PixelHeight;surface.InvalidateVisual();undo.IsEnabled=history.CanUndo;redo.IsEnabled=history.CanRedo;status.Text=$"{(area is {} cs?$"Selection {cs.Width:0} × {cs.Height:0}px":image.PixelWidth+" × "+image.PixelHeight+"px")}   |   Pixel snap · selections   |   {marks.Count} annotations · {selectedIds.Count} selected · {(pickingColour?"Click a colour in the image":tool)}";documentCaption.Text=documentName+(dirty?"   •   Edited":"   •   Saved");Title="Jalralia editor"+(dirty?" • unsaved changes":" • saved");RefreshTabs();}
 /// <summary>
 /// Fit keeps a 60px margin, but at least 80px on each axis, and never zooms past 100%. Example: a
 /// 1060×760 viewport and a 2000×1000 image give min(1000/2000, 700/1000) = 0.5. Other entries such
 /// as "150%" are parsed with the invariant culture as 1.5.
 /// </summary>
 void SetZoom(){string text=zoom.SelectedItem?.ToString()??"Fit";scale=text=="Fit"?Math.Min(1,Math.Min(Math.Max(80,scroll.ActualWidth-60)/image.PixelWidth,Math.Max(80,scroll.ActualHeight-60)/image.PixelHeight)):double.Parse(text.TrimEnd('%'),System.Globalization.CultureInfo.InvariantCulture)/100;ApplyScale();}
 void Fit(){zoom.SelectedIndex=0;SetZoom();}
 void OneToOne(){zoom.SelectedItem="100%";SetZoom();}
 /// <summary>
 /// Scale is held between 2% and 800%. The transform is not replaced when the change is tiny, which
 /// avoids a needless relayout.
 /// </summary>
 void ApplyScale(){scale=Math.Clamp(scale,.02,8);if(surface.LayoutTransform is ScaleTransform current&&Math.Abs(current.ScaleX-scale)<.0001)return;surface.LayoutTransform=new ScaleTransform(scale,scale);surface.InvalidateVisual();}
 /// <summary>
 /// The image point under the anchor stays fixed on screen. Example: offset 100, anchor 200, scale
 /// 1 gives image x 300; at 1.2 the new offset is 360 − 200 = 160. UpdateLayout runs first so the
 /// scroll extent matches the new size. SelectedIndex −1 clears any preset shown in the zoom box.
 /// </summary>
 void ZoomBy(double factor,MediaPoint? pointer=null){var anchor=pointer??new MediaPoint(scroll.ViewportWidth/2,scroll.ViewportHeight/2);var old=scale;var horizontal=(scroll.HorizontalOffset+anchor.X)/old;var vertical=(scroll.VerticalOffset+anchor.Y)/old;scale=Math.Clamp(scale*factor,.02,8);zoom.SelectedIndex=-1;ApplyScale();scroll.UpdateLayout();scroll.ScrollToHorizontalOffset(horizontal*scale-anchor.X);scroll.ScrollToVerticalOffset(vertical*scale-anchor.Y);status.Text=$"Zoom {scale*100:0}% · {image.PixelWidth} × {image.PixelHeight}px";}
 /// <summary>
 /// A pixel mask takes priority. Otherwise a crop area, clipped to the image by Pixels, is cut out
 /// of the flattened image. An empty area falls back to the whole image.
 /// </summary>
 public WpfImaging.BitmapSource Flatten()=>renderCache??=AnnotationRenderer.Render(Document);WpfImaging.BitmapSource CopySource(){
 if(selectionMask!=null)return MaskedCopy();
 // Returns true when history is off. A failure is logged and shown, and false is returned so that
 // closing can stop instead of losing the capture.
 var rendered=Flatten();if(area is{} selected){var r=Pixels(selected);if(r.Width>0&&r.Height>0)return new WpfImaging.CroppedBitmap(rendered,new(r.X,r.Y,r.Width,r.Height));}return rendered;}bool RetainHistory(bool explicitlyKeep=false){if(captureHistory?.Enabled!=true)return true;try{active.RetainHistory(Flatten,explicitlyKeep);RefreshStrip();return true;}catch(Exception exception){StartupLog.Record($"History update failed: {exception}");Ui.Error(new InvalidOperationException("This capture could not be kept in history. You can still save an image or project file.",exception));return false;}}
 void Copy(){CancelGesture();Images.Copy(CopySource(),store);RetainHistory();status.Text="Copied to clipboard.";}
 void Save(){CancelGesture();if(Images.Save(this,Flatten(),store)!=null){RetainHistory();dirty=false;Refresh();saved();}}
 /// <summary>
 /// Unlike Save, this writes without a dialog, so it always clears dirty. CopyAndSave renders once
 /// and copies only when the save dialog was confirmed.
 /// </summary>
 void SaveDirect(){CancelGesture();var path=Images.SaveDirect(Flatten(),store);RetainHistory();dirty=false;Refresh();saved();status.Text="Saved: "+path;ExportResult.Show(this,path);}void CopyAndSave(){CancelGesture();var rendered=Flatten();if(Images.Save(this,rendered,store)!=null){Images.Copy(rendered,store);RetainHistory();dirty=false;Refresh();saved();}}
 /// <summary>
 /// A .jalralia file loads as a project snapshot and its image is used. Other files are loaded and
 /// normalised. If a HomeWindow exists, it opens the editor; otherwise the file opens here with the
 /// current capture history.
 /// </summary>
 void OpenAnother(){var dialog=new Microsoft.Win32.OpenFileDialog{Title="Open image or project",Filter="Images and projects|*.png;*.jpg;*.jpeg;*.bmp;*.jalralia"};if(dialog.ShowDialog(this)!=true)return;var snapshot=Path.GetExtension(dialog.FileName).Equals(".jalralia",StringComparison.OrdinalIgnoreCase)?ProjectFiles.Load(dialog.FileName):null;var bitmap=snapshot?.Image??Images.Normalise(Images.Load(dialog.FileName));if(System.Windows.Application.Current.Windows.OfType<HomeWindow>().FirstOrDefault() is var home&&home is not null)home.OpenEditor(bitmap,snapshot,null,true,Path.GetFileName(dialog.FileName));else OpenDocument(bitmap,snapshot,captureHistory,null,Path.GetFileName(dialog.FileName));}void SaveProject(){CancelGesture();var dialog=new Microsoft.Win32.SaveFileDialog{Title="Save editable project",Filter="Jalralia project|*.jalralia",FileName="Capture-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".jalralia",InitialDirectory=store.Settings.SaveFolder};if(dialog.ShowDialog(this)==true){ProjectFiles.Save(dialog.FileName,Document);documentName=Path.GetFileName(dialog.FileName);RetainHistory();dirty=false;Refresh();}}
 /// <summary>
 /// CloseAll visits each document and switches to it so the prompt refers to the visible one. If
 /// any document refuses, the window stays open and the tabs are refreshed.
 /// </summary>
 void ClosingEditor(object? sender,System.ComponentModel.CancelEventArgs e){CancelGesture();if(!documents.CloseAll(d=>{SwitchDocument(d);return ConfirmDocumentClose();})){e.Cancel=true;RefreshTabs();}}
 /// <summary>
 /// Save and SaveProject leave dirty set when their dialog is cancelled, so !dirty tells whether
 /// the save happened. Discard also deletes this capture's history entry, if it has one.
 /// </summary>
 bool ConfirmDocumentClose(){CancelGesture();if(!dirty)return true;var choice=Dialogs.Unsaved(this,captureHistory?.Enabled==true);switch(choice){case UnsavedChoice.KeepEditing:return false;case UnsavedChoice.Save:try{Save();return!dirty;}catch(Exception e){Ui.Error(e);return false;}case UnsavedChoice.Project:try{SaveProject();return!dirty;}catch(Exception e){Ui.Error(e);return false;}case UnsavedChoice.History:if(!RetainHistory(true))return false;dirty=false;return true;case UnsavedChoice.Discard:try{if(historyId!=null)captureHistory?.Delete(historyId);return true;}catch(Exception e){Ui.Error(e);return false;}default:return false;}}
 /// <summary>
 /// Accepts "x" or "×" in any case, with spaces trimmed. For example, "1920 × 1080" gives "1920"
 /// and "1080". The flattened image is drawn at the new size, so annotations become pixels.
 /// </summary>
 void ResizeImage(){string? value=Ui.Ask(this,"Resize image","Width × height in pixels",image.PixelWidth+" x "+image.PixelHeight);if(value==null)return;var parts=value.ToLowerInvariant().Replace('×','x').Split('x',StringSplitOptions.TrimEntries);if(parts.Length!=2||!int.TryParse(parts[0],out int w)||!int.TryParse(parts[1],out int h))throw new InvalidOperationException("Enter width x height, for example 1920 x 1080.");Images.Check(w,h);var visual=new DrawingVisual();System.Windows.Media.RenderOptions.SetBitmapScalingMode(visual,BitmapScalingMode.HighQuality);using(var c=visual.RenderOpen())c.DrawImage(Flatten(),new(0,0,w,h));var bitmap=new WpfImaging.RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);Replace(bitmap);}
 void Rotate()=>Replace(new WpfImaging.TransformedBitmap(Flatten(),new RotateTransform(90)));
 /// <summary>
 /// Marks are cleared because they are already drawn into the replacement. Commit makes resize,
 /// rotate and crop undoable.
 /// </summary>
 void Replace(WpfImaging.BitmapSource replacement){image=Images.Normalise(replacement);marks.Clear();ClearPixelSelection();selected=-1;area=null;Commit();BuildProperties();SetZoom();}
 PixelRect Pixels(Rect r)=>Geometry.Selection(r.Left,r.Top,r.Right,r.Bottom,image.PixelWidth,image.PixelHeight);
 /// <summary>
 /// After clipping to the image, the crop must be at least 2×2 pixels, or nothing happens.
 /// </summary>
 void CropArea(){if(area is not{} r)return;var rect=Pixels(r);if(rect.Width<2||rect.Height<2)return;Replace(new WpfImaging.CroppedBitmap(Flatten(),new(rect.X,rect.Y,rect.Width,rect.Height)));}
 /// <summary>
 /// The order matters: a pixel mask is erased first, then a selected area, except with the Crop
 /// tool where the area is the crop frame. Only then are annotations deleted.
 /// </summary>
 void Delete(){
 CancelGesture();
 if(selectionMask!=null){EraseSelection();return;}
 if(area is not null&&tool!="Crop"){EraseSelection();return;}
 DeleteAnnotations();
}
 void Key(object sender,KeyEventArgs e){
 // Document switching and closing are handled before the text-field check below, so they also work
 // while typing.
 if(e.Key==WpfKey.Tab&&Keyboard.Modifiers is ModifierKeys.Control or (ModifierKeys.Control|ModifierKeys.Shift)){CycleDocument(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)?-1:1);e.Handled=true;return;}if(e.Key==WpfKey.W&&Keyboard.Modifiers==ModifierKeys.Control){CloseDocument(active);e.Handled=true;return;}
 if(e.Key==WpfKey.F1){ShowTutorial();e.Handled=true;return;}
 // Let text fields and drop-downs keep their own text-editing shortcuts.
 if(e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase or ComboBox){
  return;
 }
 // The canvas menu opens with no pointer position when it comes from the keyboard.
 if(e.Key==WpfKey.Apps||(e.Key==WpfKey.F10&&Keyboard.Modifiers==ModifierKeys.Shift)){CanvasMenu(null);e.Handled=true;return;}
 if(NudgeArea(e)){e.Handled=true;return;}
 // Escape clears every selection and any colour picking, and returns to the select tool.
 if(e.Key==WpfKey.Escape){CancelGesture();area=null;ClearPixelSelection();tool="Select / move";UpdateToolSelection();pickingColour=false;surface.Cursor=Cursors.Arrow;selected=-1;Refresh();BuildProperties();e.Handled=true;return;}
 if(e.Key==WpfKey.Delete){Delete();e.Handled=true;return;}
 if(Keyboard.Modifiers==(ModifierKeys.Control|ModifierKeys.Shift)&&e.Key==WpfKey.G){GroupAnnotations(false);e.Handled=true;return;}
 // Only a plain Ctrl chord reaches the switch, so Ctrl+Shift+G is handled above as ungroup.
 if(Keyboard.Modifiers!=ModifierKeys.Control)return;
 switch(e.Key){
  // Copies the selected annotations when there are any; otherwise it copies the image, or the
  // selection if there is one.
  case WpfKey.C:if(SelectedMarks.Length>0)CopyElements(false);else Copy();break;
  case WpfKey.X:CopyElements(true);break;
  case WpfKey.V:PasteClipboard();break;
  case WpfKey.A:SelectAllAnnotations();break;
  case WpfKey.D:DuplicateAnnotations();break;
  case WpfKey.G:GroupAnnotations(true);break;
  case WpfKey.Z:Undo();break;
  case WpfKey.Y:Redo();break;
  // Main and numeric keypad keys both work. A factor of 1/1.2 exactly reverses one zoom-in step.
  case WpfKey.OemMinus:case WpfKey.Subtract:ZoomBy(1/1.2);break;
  case WpfKey.OemPlus:case WpfKey.Add:ZoomBy(1.2);break;
  case WpfKey.D0:case WpfKey.NumPad0:Fit();break;
  case WpfKey.S:Save();break;
 default:return;
 }
 e.Handled=true;
}
 void ShowTutorial()=>HelpWindow.Show(this,tool);
 void SelectAllAnnotations(){SetAnnotationSelection(marks.Select(m=>m.Id));Refresh();BuildProperties();}
 System.Windows.Controls.StackPanel BuildToolRail(){toolRail.ContextMenu=new ContextMenu();var customise=new MenuItem{Header="Customise toolbar…"};customise.Click+=(_,_)=>ToolbarCustomisation.Show(this,store);toolRail.ContextMenu.Items.Add(customise);RefreshToolbar();return toolRail;}
 /// <summary>
 /// Applies the stored canvas background by recolouring the canvas brush that the viewer uses.
 /// </summary>
 void ApplyAppearance()=>Ui.SetCanvasBackground(store.Settings.CanvasBackground);
 void ApplyToolbarWidth(){if(toolbarColumn is null)return;toolbarColumn.MinWidth=store.Settings.ToolbarIconsOnly?72:155;toolbarColumn.Width=new GridLength(store.Settings.ToolbarIconsOnly?88:180);}
 /// <summary>
 /// If the new preferences hide the current tool, the editor falls back to the select tool.
 /// </summary>
 public void ApplyToolbarPreferences(){RefreshToolbar();if(!ToolbarLayout.Resolve(store.Settings.ToolbarTools).Contains(tool))SelectTool("Select / move");}
 /// <summary>
 /// The loop variable tool hides the field of the same name, so the field is read as this.tool.
 /// Each id is copied so every lambda keeps its own tool.
 /// </summary>
 public void RefreshToolbar(){
  toolRail.Children.Clear();
  toolButtons.Clear();
  var visible=ToolbarLayout.Resolve(store.Settings.ToolbarTools);
  foreach(var tool in visible){
   var id=tool;
   var button=Ui.Action(id,id=="Blur"?"Blur / redact":id,()=>SelectTool(id),false,null);
   button.FontSize=13;
   button.Padding=new(10,9,5,9);
   button.HorizontalContentAlignment=HorizontalAlignment.Left;
   button.BorderBrush=Brushes.Transparent;
   if(store.Settings.ToolbarIconsOnly){button.Content=Ui.Icon(id,Ui.Ink);button.HorizontalContentAlignment=HorizontalAlignment.Center;}
   toolButtons[id]=button;toolRail.Children.Add(button);
  }
  // The button's own action does nothing; the Click handler added below opens the hidden-tools
  // menu.
  var moreTools=Ui.Button(store.Settings.ToolbarIconsOnly?"•••":"More tools ▾",()=>{},"More tools, including hidden tools");
  var hidden=new ContextMenu{PlacementTarget=moreTools};
  foreach(var tool in ToolbarLayout.Hidden(visible)){
   var id=tool;
   var item=new MenuItem{Header=id=="Blur"?"Blur / redact":id,Icon=Ui.Icon(id,null),IsCheckable=true,IsChecked=this.tool==id};
   item.Click+=(_,_)=>SelectTool(id);hidden.Items.Add(item);
  }
  // A disabled placeholder item keeps the menu from opening empty.
  if(hidden.Items.Count==0){hidden.Items.Add(new MenuItem{Header="All tools are visible",IsEnabled=false});}
  moreTools.Click+=(_,_)=>hidden.IsOpen=true;moreTools.ContextMenu=hidden;toolRail.Children.Add(moreTools);
  toolRail.Children.Add(Ui.Button(store.Settings.ToolbarIconsOnly?"⚙":"Customise toolbar…",()=>ToolbarCustomisation.Show(this,store),"Customise toolbar"));
  ApplyToolbarWidth();UpdateToolSelection();
}
 /// <summary>
 /// The new position is clamped so the bounds stay inside the image. Example: on an 800px-wide
 /// image, a mark 100px wide asked to move to x 750 lands at 700. A callout is further held so its
 /// pointer point at X2, Y2 stays inside too.
 /// </summary>
 void MoveSelectedTo(double? x=null,double? y=null){var m=marks[selected];var b=m.Bounds;double dx=Math.Clamp(x??b.X,0,Math.Max(0,image.PixelWidth-b.Width))-b.X,dy=Math.Clamp(y??b.Y,0,Math.Max(0,image.PixelHeight-b.Height))-b.Y;if(m.Tool=="Callout"){dx=Math.Clamp(dx,-Math.Min(b.Left,m.X2),image.PixelWidth-Math.Max(b.Right,m.X2));dy=Math.Clamp(dy,-Math.Min(b.Top,m.Y2),image.PixelHeight-Math.Max(b.Bottom,m.Y2));}marks[selected]=m.Move(dx,dy);Commit();BuildProperties();}
 void ResizeSelectedTo(double? width=null,double? height=null){
 var m=marks[selected];
 var b=m.Bounds;
 // Minimum sizes: 20px for text and callouts, 12px for steps, 1px otherwise.
 double min=m.Tool=="Text"||m.Tool=="Callout"?20:m.Tool=="Step"?12:1;
 double w=width is null?b.Width:Math.Clamp(width.Value,min,Math.Max(min,image.PixelWidth-b.X));
 double h=height is null?b.Height:Math.Clamp(height.Value,min,Math.Max(min,image.PixelHeight-b.Y));
 // Steps stay square, taking width, else height, else their current size, clamped to the space
 // left in both directions.
 if(m.Tool=="Step")w=h=Math.Clamp(width??height??m.Size,12,Math.Max(12,Math.Min(image.PixelWidth-b.X,image.PixelHeight-b.Y)));
 // The origin is pulled back when needed so the new size still fits inside the image.
 marks[selected]=ResizeMark(m,new(Math.Min(b.X,image.PixelWidth-w),Math.Min(b.Y,image.PixelHeight-h),w,h));
 Commit();BuildProperties();
}
 /// <summary>
 /// Only the first achievement is announced, with one of its messages picked at random. Restarting
 /// the timer keeps the notice up for the full interval.
 /// </summary>
 void AnnounceAchievement(IReadOnlyList<string> ids){if(!IsActive||ids.Count==0||!store.Settings.CelebrationsEnabled)return;var achievement=Achievements.Get(ids[0]);achievementNotice.Text=achievement.Name+" · "+achievement.Messages[Random.Shared.Next(achievement.Messages.Length)];achievementNotice.Visibility=Visibility.Visible;achievementTimer.Stop();achievementTimer.Start();}
}
