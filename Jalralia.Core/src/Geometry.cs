/*
 * Converts two corner points into a whole-pixel rectangle clipped to an image, checks image sizes
 * against fixed limits, and keeps a bounded undo/redo list in which an index marks the current
 * entry.
 */
namespace Jalralia.Core;

public readonly record struct PixelRect(int X,int Y,int Width,int Height);
public static class Geometry
{
    public static PixelRect Selection(double x1, double y1, double x2, double y2, int width, int height)
    {
        // Flooring the lower edges and ceiling the upper ones takes in partly covered pixels; e.g.
        // x1=10.6, x2=3.2, width 8 gives left 3, right 11 clamped to 8, so width 5.
        int left=(int)Math.Clamp(Math.Floor(Math.Min(x1,x2)), 0, width);
        int top=(int)Math.Clamp(Math.Floor(Math.Min(y1,y2)), 0, height);
        int right=(int)Math.Clamp(Math.Ceiling(Math.Max(x1,x2)), 0, width);
        int bottom=(int)Math.Clamp(Math.Ceiling(Math.Max(y1,y2)), 0, height);
        return new PixelRect(left,top,right-left,bottom-top);
    }
    public static bool ValidImageSize(int width,int height)=>
        width>0 && height>0 && width<=16000 && height<=16000 && (long)width*height<=40000000;
}

public sealed class History<T>
{
    readonly List<T> values=new();readonly int limit; int index;
    public History(T initial,int limit=30){this.limit=Math.Max(2,limit);values.Add(initial);}
    public T Current=>values[index];
    public bool CanUndo=>index>0;
    public bool CanRedo=>index<values.Count-1;
    public int Count=>values.Count;
    public void Push(T value)
    {
        if(CanRedo)values.RemoveRange(index+1,values.Count-index-1);
        values.Add(value);
        // The limit is at least 2, and the oldest entry is dropped once it is exceeded: with limit
        // 2, pushing c onto [a,b] leaves [b,c].
        if(values.Count>limit)values.RemoveAt(0);
        index=values.Count-1;
    }
    public T Undo(){if(CanUndo)index--;return Current;}
    public T Redo(){if(CanRedo)index++;return Current;}
}
