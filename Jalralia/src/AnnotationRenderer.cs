/*
 * Flattens a snapshot into one bitmap by drawing the base image and then painting each mark in
 * list order, choosing a routine by the mark's tool name. Blur marks break the drawing: everything
 * drawn so far is rasterised, the effect runs on raw pixels, and a fresh visual starts from that
 * result. A blur therefore affects only marks earlier in the list. Marks with shadow or glow go to
 * ElementEffects instead of the plain drawing.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
namespace Jalralia;
public static class AnnotationRenderer{
 public static BitmapSource Render(Snapshot snapshot){
  var baseImage=snapshot.Image;var v=new DrawingVisual();var dc=v.RenderOpen();
  dc.DrawImage(baseImage,new Rect(0,0,baseImage.PixelWidth,baseImage.PixelHeight));
  foreach(var m in snapshot.Marks){
   if(m.Tool=="Blur"){
    // Effects need the raster beneath up to this point; draw this annotation onto the raster.
    dc.Close();baseImage=Raster(v,baseImage.PixelWidth,baseImage.PixelHeight);
    // When the rectangle from the selection helper is empty, the effect is skipped, but the
    // current raster still starts the new visual below.
    var r=Jalralia.Core.Geometry.Selection(m.Bounds.Left,m.Bounds.Top,m.Bounds.Right,m.Bounds.Bottom,baseImage.PixelWidth,baseImage.PixelHeight);
    if(r.Width>0&&r.Height>0){
     // RenderTargetBitmap output is premultiplied Pbgra32, so it is converted to Bgra32 for the
     // effect routines, with four bytes per pixel and stride of width times four.
     var fc=new FormatConvertedBitmap(baseImage,PixelFormats.Bgra32,null,0);
     int stride=fc.PixelWidth*4;
     var px=new byte[stride*fc.PixelHeight];
     fc.CopyPixels(px,stride,0);
     if(m.BlurStyle=="Pixelate")Jalralia.Core.PixelEffects.Pixelate(px,fc.PixelWidth,fc.PixelHeight,r,m.BlurStrength);
     else Jalralia.Core.PixelBlur.Apply(px,fc.PixelWidth,fc.PixelHeight,r,m.BlurStrength);
     // The bitmap is rebuilt at 96 DPI, like Raster, so pixel sizes and drawing units stay equal.
     baseImage=BitmapSource.Create(fc.PixelWidth,fc.PixelHeight,96,96,PixelFormats.Bgra32,null,px,stride);
     baseImage.Freeze();
    }
    v=new DrawingVisual();dc=v.RenderOpen();
    dc.DrawImage(baseImage,new Rect(0,0,baseImage.PixelWidth,baseImage.PixelHeight));
   }
   else DrawMark(dc,m);
  }
  dc.Close();
  return Raster(v,baseImage.PixelWidth,baseImage.PixelHeight);
 }
 static BitmapSource Raster(Visual v,int w,int h){
  var rtb=new RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32);
  rtb.Render(v);
  rtb.Freeze();
  return rtb;
 }
 /// <summary>
 /// Any colour string that fails to parse yields a transparent brush instead of an exception.
 /// </summary>
 static System.Windows.Media.Brush Colour(string value){
  try{return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));}
  catch{return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);}
 }
 public static void DrawMark(DrawingContext dc,Mark m){
  // Blur and Redact never take the shadow/glow path. A Blur mark that reaches DrawMarkCore matches
  // no case and draws nothing.
  if((m.ShadowEnabled||m.GlowEnabled)&&m.Tool is not("Blur" or "Redact")){ElementEffects.Draw(dc,m);return;}
  DrawMarkCore(dc,m);
 }
 public static void DrawMarkCore(DrawingContext dc,Mark m){
  var brush=new SolidColorBrush(m.Colour);
  var pen=new Pen(brush,Math.Clamp(m.Width,.5,100)){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round,DashStyle=m.Dashed?DashStyles.Dash:DashStyles.Solid};
  Point p=new(m.X,m.Y);
  Rect b=m.Bounds;
  // Fill opacity is clamped to 0..1 and overall opacity to 0.01..1. The overall opacity is pushed
  // once and popped at the end for every tool except Redact.
  var fill=Colour(m.Fill);fill.Opacity=Math.Clamp(m.FillOpacity,0,1);
  dc.PushOpacity(Math.Clamp(m.Opacity,.01,1));
  switch(m.Tool){
   // The corner radius is capped at half the shorter side, so a 40×20 box with radius 15 gets
   // radius 10.
   case "Rectangle":dc.DrawRoundedRectangle(fill,pen,b,Math.Min(m.Radius,Math.Min(b.Width,b.Height)/2),Math.Min(m.Radius,Math.Min(b.Width,b.Height)/2));break;
   case "Ellipse":dc.DrawEllipse(fill,pen,new Point(b.X+b.Width/2,b.Y+b.Height/2),b.Width/2,b.Height/2);break;
   case "Highlight":dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(85,m.Colour.R,m.Colour.G,m.Colour.B)),null,b);break;
   // Redact pops the opacity first so the box is always opaque black, then returns to avoid a
   // second pop. Its edges snap outward, so X 10.4 to Right 20.2 becomes 10 to 21.
   case "Redact":dc.Pop();dc.DrawRectangle(Brushes.Black,null,new Rect(Math.Floor(b.X),Math.Floor(b.Y),Math.Ceiling(b.Right)-Math.Floor(b.X),Math.Ceiling(b.Bottom)-Math.Floor(b.Y)));return;
   case "Callout":CalloutRenderer.Draw(dc,m);break;
   case "Text":RichTextEditor.Draw(dc,m);break;
   case "Step":
    var border=new Pen(Colour(m.Fill=="#00000000"?"#FFFFFF":m.Fill),m.Width);
    if(m.Shape=="Circle")dc.DrawEllipse(brush,border,p,m.Size/2,m.Size/2);
    else if(m.Shape=="Diamond"){
     var d=new StreamGeometry();
     using(var ctx=d.Open()){ctx.BeginFigure(new Point(p.X,p.Y-m.Size/2),true,true);ctx.LineTo(new Point(p.X+m.Size/2,p.Y),true,false);ctx.LineTo(new Point(p.X,p.Y+m.Size/2),true,false);ctx.LineTo(new Point(p.X-m.Size/2,p.Y),true,false);}
     dc.DrawGeometry(brush,border,d);}
    else dc.DrawRoundedRectangle(brush,border,b,m.Shape=="Rounded square"?m.Size*.22:0,m.Shape=="Rounded square"?m.Size*.22:0);
    var font=Math.Min(m.FontSize,m.Size*.5);
    var t=new FormattedText(m.Text,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(new System.Windows.Media.FontFamily(m.FontFamily),FontStyles.Normal,FontWeights.Bold,FontStretches.Normal),Math.Max(6,font),Colour(m.LabelColour),1);
    // A label wider than 78% of the badge shrinks proportionally. At size 40 the limit is 31.2, so
    // text 40 wide at font 20 drops to font 15.6, and never below 4.
    if(t.Width>m.Size*.78){font*=(m.Size*.78)/t.Width;t.SetFontSize(Math.Max(4,font));}
    dc.DrawText(t,new Point(p.X-t.Width/2,p.Y-t.Height/2));break;
   case "Pen":
    // A single point is drawn as a filled dot whose diameter equals the stroke width.
    if(m.Points.Length==1){dc.DrawEllipse(brush,null,m.Points[0],m.Width/2,m.Width/2);break;}
    if(m.Points.Length>1){
     var g=new StreamGeometry();
     using(var ctx=g.Open()){ctx.BeginFigure(m.Points[0],false,false);ctx.PolyLineTo(m.Points.Skip(1).ToArray(),true,false);}
     dc.DrawGeometry(null,pen,g);}
    break;
   case "Line":
   case "Arrow":
    // The shaft is shortened so no rounded joint ever covers the head.
    ArrowDecorations.DrawShaft(dc,m,pen);
    ArrowDecorations.Draw(dc,m,brush,pen);break;
  }
  dc.Pop();
 }
}
