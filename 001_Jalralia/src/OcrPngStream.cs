using System.IO;

namespace Jalralia;

/// <summary>
/// The in-memory buffer that Grab text encodes its PNG into, so no image file is written for it.
/// Disposing it zeroes the buffer, so the screenshot's pixels do not linger in memory.
/// </summary>
public sealed class OcrPngStream : MemoryStream
{
    protected override void Dispose(bool disposing)
    {
        if (disposing) Array.Clear(GetBuffer());
        base.Dispose(disposing);
    }
}
