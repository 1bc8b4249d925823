using System.IO;

namespace Jalralia;

/// <summary>
/// The in-memory buffer that Grab text encodes its PNG into. OcrService writes that PNG to a
/// temporary file for the OCR helper and deletes the file once it has read it.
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
