/*
 * Builds and edits selection masks for a BGRA image, one byte per pixel, where 0 means unselected,
 * 255 fully selected and values between mean partly selected. Select makes a mask by matching
 * colors against a seed pixel. Combine, Invert and Brush modify masks in place, Bounds measures
 * one, and Apply paints a color into the image weighted by a mask. ValidateDimensions and Apply's
 * length check require a mask to hold width × height bytes.
 */
namespace Jalralia.Core;

public static class PixelSelection
{
    private static void ValidateMask(byte[]? mask)
    {
        if (mask is null || mask.Length is < 1 or > 40_000_000) throw new ArgumentException("Invalid mask.", nameof(mask));
    }

    private static void ValidateDimensions(byte[] mask, int width, int height)
    {
        ValidateMask(mask);
        if (!Geometry.ValidImageSize(width,height) || mask.Length != (long)width*height) throw new ArgumentException("Mask dimensions do not match.");
    }
    public static byte[] Select(byte[] bgra,int width,int height,int x,int y,int tolerance,bool contiguous)
    {
        Queue<int> pending;
        if (bgra is null || !Geometry.ValidImageSize(width,height) || bgra.Length!=(long)width*height*4L) throw new ArgumentException("Invalid pixel buffer.",nameof(bgra));
        if (x<0||x>=width||y<0||y>=height) throw new ArgumentOutOfRangeException(nameof(x));
        if (tolerance is< 0 or >255) throw new ArgumentOutOfRangeException(nameof(tolerance));
        int seed=(y*width+x)*4; var mask=new byte[width*height];
        // A pixel matches only when each of its four bytes, alpha included, is within tolerance of
        // the seed's. A tolerance of 0 requires an exact match.
        bool Matches(int i)
        {
            for (int c=0;c<4;c++) if (Math.Abs(bgra[i*4+c]-bgra[seed+c])>tolerance) return false;
            return true;
        }
        void Visit(int i)
        {
            // Marking a pixel before enqueueing it means each pixel enters the queue at most once.
            // The seed always matches itself, so it is always selected.
            if (mask[i]==0 && Matches(i)) { mask[i]=255; pending.Enqueue(i); }
        }
        // Non-contiguous mode selects every matching pixel anywhere in the image and never uses
        // the queue.
        if (!contiguous) { for (int i=0;i<mask.Length;i++) if (Matches(i)) mask[i]=255; return mask; }
        pending=new Queue<int>();
        Visit(y*width+x);
        while (pending.Count>0)
        {
            // Four-neighbour flood fill. The column checks keep left and right steps from wrapping
            // onto the adjacent row, and the index checks stop at the top and bottom rows.
            int i=pending.Dequeue(), col=i%width;
            if (col>0) Visit(i-1);
            if (col+1<width) Visit(i+1);
            if (i>=width) Visit(i-width);
            if (i<mask.Length-width) Visit(i+width);
        }
        return mask;
    }
    public static void Combine(byte[] current,byte[] incoming,string mode)
    {
        ValidateMask(current); ValidateMask(incoming);
        if (current.Length!=incoming.Length) throw new ArgumentException("Masks must have equal lengths.");
        if (mode is not ("replace" or "add" or "union" or "subtract")) throw new ArgumentException("Unknown selection mode.",nameof(mode));
        // replace copies incoming. subtract lowers current by incoming, floored at 0, so 200 − 100
        // = 100 and 50 − 100 = 0. add and union both keep the larger value, so 200 with 100 gives
        // 200.
        for (int i=0;i<current.Length;i++) current[i]=mode is "replace" ? incoming[i] : mode is "subtract" ? (byte)Math.Max(0,current[i]-incoming[i]) : Math.Max(current[i],incoming[i]);
    }
    public static void Invert(byte[] mask) { ValidateMask(mask); for (int i=0;i<mask.Length;i++) mask[i]=(byte)(255-mask[i]); }
    public static PixelRect Bounds(byte[] mask,int width,int height)
    {
        ValidateDimensions(mask,width,height);
        int minX=width,minY=height,maxX=-1,maxY=-1;
        for (int i=0;i<mask.Length;i++) if (mask[i]!=0) { int x=i%width, y=i/width; minX=Math.Min(minX,x); maxX=Math.Max(maxX,x); minY=Math.Min(minY,y); maxY=Math.Max(maxY,y); }
        // An empty mask returns a zero-size rectangle at the origin. With marked pixels at (2,3)
        // and (5,4), the result is X 2, Y 3, width 4, height 2.
        return maxX<0 ? new PixelRect(0,0,0,0) : new PixelRect(minX,minY,maxX-minX+1,maxY-minY+1);
    }
    public static void Apply(byte[] pixels,byte[] mask,byte b,byte g,byte r,byte a)
    {
        ValidateMask(mask); if (pixels is null || pixels.Length!=(long)mask.Length*4) throw new ArgumentException("Pixel and mask counts do not match.",nameof(pixels));
        var color=new byte[]{b,g,r};
        for (int i=0;i<mask.Length;i++)
        {
            int strength=mask[i]; if(strength==0)continue; int p=i*4;
            // Blends using weights: the existing pixel weighs its alpha × (255 − strength), and
            // the brush weighs a × strength. The new alpha is their sum divided by 255, rounded.
            // Full strength with a = 255 gives exactly the brush color at alpha 255. Full strength
            // with a = 0 sets alpha to 0 and leaves the color bytes as they were.
            long backdrop=(long)pixels[p+3]*(255-strength), brush=(long)a*strength, total=backdrop+brush;
            if (total>0) for (int c=0;c<3;c++) pixels[p+c]=(byte)(((long)pixels[p+c]*backdrop+(long)color[c]*brush+total/2)/total);
            pixels[p+3]=(byte)((total+127)/255);
        }
    }
    public static void Brush(byte[] mask,int width,int height,double x,double y,double size,bool square,double softness)
    {
        ValidateDimensions(mask,width,height);
        if (!double.IsFinite(x)||!double.IsFinite(y)||!double.IsFinite(size)||size<=0||!double.IsFinite(softness)||softness is< 0 or > 1) throw new ArgumentException("Invalid brush geometry or softness.");
        // solid is the radius of the fully opaque core. Size 10 with softness 0.5 gives radius 5
        // and a core of 2.5.
        double radius=size/2.0, solid=radius*(1-softness);
        // Pixel centers sit at +0.5, so these bounds keep only pixels whose center lies within
        // radius of the point on each axis. For example, x = 10 with radius 5 yields columns 5
        // through 14.
        int left=(int)Math.Clamp(Math.Ceiling(x-radius-.5),0,width), right=(int)Math.Clamp(Math.Floor(x+radius-.5)+1,0,width),
            top=(int)Math.Clamp(Math.Ceiling(y-radius-.5),0,height), bottom=(int)Math.Clamp(Math.Floor(y+radius-.5)+1,0,height);
        for(int row=top;row<bottom;row++)for(int column=left;column<right;column++)
        {
            double dx=Math.Abs(column+.5-x), dy=Math.Abs(row+.5-y);
            // Square stamps use the larger of the two axis distances; round stamps reduce to plain
            // Euclidean distance.
            double distance=square ? Math.Max(dx,dy) : Math.Sqrt((dx/radius)*(dx/radius)+(dy/radius)*(dy/radius))*radius; if(distance>radius)continue;
            // Outside the core, the value falls linearly to 0 at the edge. At distance 3.75 with
            // radius 5 and core 2.5 the factor is 0.5, which rounds to 128.
            byte value=(byte)Math.Clamp(Math.Round((distance<=solid || softness==0 ? 1 : (radius-distance)/(radius-solid))*255),0,255);
            // Taking the maximum means repeated dabs can only add coverage and never reduce it.
            int index=row*width+column; mask[index]=Math.Max(mask[index],value);
        }
    }
}
