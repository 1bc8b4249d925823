/*
 * Reads and writes project files: a ZIP holding exactly a document.json entry with the serialized
 * marks and an original.png entry with the image. Save validates the snapshot, serializes the
 * marks with the shared Json options and passes a writer callback to AtomicFile. AtomicFile builds
 * the archive in a temporary file and moves it over the target only if every step succeeds. Load
 * reverses this under size caps: it checks the archive layout, reads each entry through Read,
 * deserializes and validates the marks, and inspects the PNG header with CheckPng. Only then does
 * it decode the image.
 */
using System.IO;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Jalralia;

public static partial class ProjectFiles
{
    /// <summary>
    /// Shared by Save, Load and other callers in the assembly; the converters give colours and
    /// points their compact file forms.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = MakeOptions();

    private static JsonSerializerOptions MakeOptions()
    {
        // Read-only properties are left out of the JSON, and nesting deeper than 32 levels is
        // refused.
        JsonSerializerOptions options = new()
        {
            IgnoreReadOnlyProperties = true,
            MaxDepth = 32
        };
        options.Converters.Add(new ColourJsonConverter());
        options.Converters.Add(new PointJsonConverter());
        return options;
    }
    private sealed class Document
    {
        /// <summary>
        /// Load refuses any value other than 1; a document missing the property keeps this default.
        /// </summary>
        public int Version { get; set; } = 1;
        public Mark[] Marks { get; set; } = Array.Empty<Mark>();
    }

    private sealed class ColourJsonConverter : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // Accepts only #RRGGBB or #AARRGGBB strings, checked by IsHex before the colour
            // converter parses them, so a named colour such as Red is refused here.
            string? value = reader.GetString();
            if (!IsHex(value, true)) throw new JsonException("Invalid colour.");
            return (Color)ColorConverter.ConvertFromString(value!);
        }

        public override void Write(
            Utf8JsonWriter writer, Color value, JsonSerializerOptions options)
        {
            // Always writes the alpha form, e.g. opaque red becomes #FFFF0000, which IsHex with
            // alpha accepts when reading back.
            writer.WriteStringValue(
                $"#{value.A:X2}{value.R:X2}{value.G:X2}{value.B:X2}");
        }
    }

    /// <summary>
    /// Stores a point as a two-number array such as [12.5, 40]; reading requires exactly that shape
    /// and rejects an object or a third element.
    /// </summary>
    private sealed class PointJsonConverter : JsonConverter<Point>
    {
        public override Point Read(
            ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray || !reader.Read())
                throw new JsonException("Invalid point.");
            double x = reader.GetDouble();
            if (!reader.Read()) throw new JsonException("Invalid point.");
            double y = reader.GetDouble();
            if (!reader.Read() || reader.TokenType != JsonTokenType.EndArray)
                throw new JsonException("Invalid point.");
            return new(x, y);
        }

        public override void Write(
            Utf8JsonWriter writer, Point value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(value.X);
            writer.WriteNumberValue(value.Y);
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Caps in bytes: 256 MiB for the whole archive, 192 MiB for the image entry and 32 MiB for the
    /// JSON entry.
    /// </summary>
    private const long MaxArchive = 268435456;
    private const long MaxImage = 201326592;
    private const long MaxJson = 33554432;

    public static void Save(string path, Snapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Images.Check(snapshot.Image.PixelWidth, snapshot.Image.PixelHeight);
        Validate(snapshot.Marks);
        byte[] metadata = JsonSerializer.SerializeToUtf8Bytes(
            new Document { Marks = snapshot.Marks }, Json);
        if (metadata.Length > MaxJson)
            throw new InvalidDataException("The project's annotations are too large.");
        // An exception thrown inside this callback leaves any existing file at path untouched,
        // because AtomicFile moves the temporary file into place only after the callback returns.
        AtomicFile(path, stream =>
        {
            // leaveOpen is true so the stream is still usable after the archive is disposed, which
            // is when the ZIP's central directory is written and the final Length becomes known.
            using (ZipArchive archive = new(stream, ZipArchiveMode.Create, true))
            {
                using (Stream target = archive.CreateEntry("document.json", CompressionLevel.Optimal).Open())
                    target.Write(metadata);
                using MemoryStream imageData = new();
                PngBitmapEncoder encoder = new();
                encoder.Frames.Add(BitmapFrame.Create(snapshot.Image));
                encoder.Save(imageData);
                if (imageData.Length > MaxImage)
                    throw new InvalidDataException("The original image exceeds the project size limit.");
                using (Stream target = archive.CreateEntry("original.png", CompressionLevel.NoCompression).Open())
                { imageData.Position = 0; imageData.CopyTo(target); }
            }
            if (stream.Length > MaxArchive)
                throw new InvalidDataException("The project exceeds the 256 MB size limit.");
        });
    }

    public static Snapshot Load(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Rejects an oversized file before the ZIP reader parses its directory.
        if (stream.Length > MaxArchive)
            throw new InvalidDataException("The project exceeds the 256 MB size limit.");
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);
        // Exactly two entries with exactly these names; extra, duplicate or renamed entries are
        // refused.
        if (archive.Entries.Count != 2
            || archive.Entries.Count(e => e.FullName == "document.json") != 1
            || archive.Entries.Count(e => e.FullName == "original.png") != 1)
            throw new InvalidDataException("This is not a supported Jalralia project.");
        byte[] metadata = Read(archive.GetEntry("document.json")!, MaxJson);
        byte[] image = Read(archive.GetEntry("original.png")!, MaxImage);
        Document document;
        try
        {
            // A literal null document deserializes to null and becomes an error; JSON syntax or
            // converter failures are rewrapped as InvalidDataException.
            document = JsonSerializer.Deserialize<Document>(metadata, Json)
                ?? throw new InvalidDataException("Missing project data.");
        }
        catch (JsonException ex) { throw new InvalidDataException("Invalid project annotations.", ex); }
        if (document.Version != 1) throw new InvalidDataException("This project version is not supported.");
        Validate(document.Marks);
        // The dimensions in the header are checked before the decoder runs, so an image declaring
        // excessive dimensions is refused earlier.
        CheckPng(image);
        using MemoryStream imageStream = new(image, false);
        // OnLoad decodes everything now, so the memory stream can be disposed when Load returns.
        PngBitmapDecoder decoder = new(imageStream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1) throw new InvalidDataException("Unsupported project image.");
        BitmapFrame frame = decoder.Frames[0];
        Images.Check(frame.PixelWidth, frame.PixelHeight);
        // Converting to Bgra32 and freezing gives callers one pixel format and a bitmap usable
        // from other threads.
        FormatConvertedBitmap converted = new(frame, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        return new Snapshot(converted, document.Marks);
    }

    /// <summary>
    /// Copies an entry into memory and enforces the limit on the bytes actually produced, because
    /// Length and CompressedLength come from the archive itself. For example, an entry declaring
    /// 100 bytes that inflates to 150 stays under the JSON limit but fails the final length check.
    /// An entry that inflates past the limit fails inside the loop.
    /// </summary>
    private static byte[] Read(ZipArchiveEntry entry, long limit)
    {
        if (entry.Length < 1 || entry.Length > limit || entry.CompressedLength > MaxArchive)
            throw new InvalidDataException("The project contains an oversized or empty entry.");
        using Stream source = entry.Open();
        using MemoryStream target = new((int)entry.Length);
        byte[] buffer = new byte[65536];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (target.Length + read > limit)
                throw new InvalidDataException("The project entry is too large.");
            target.Write(buffer, 0, read);
        }
        if (target.Length != entry.Length)
            throw new InvalidDataException("The project entry is truncated.");
        return target.ToArray();
    }

    private static void CheckPng(byte[] data)
    {
        byte[] header = [137, 80, 78, 71, 13, 10, 26, 10];
        // Requires at least 33 bytes, a fixed eight-byte header and fixed values at offsets 12 to
        // 15. It then reads width and height as big-endian 32-bit values at offsets 16 and 20.
        if (data.Length < 33 || !data.Take(8).SequenceEqual(header)
            || data[12] != 73 || data[13] != 72 || data[14] != 68 || data[15] != 82)
            throw new InvalidDataException("The project image is not a PNG.");
        uint width = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16, 4));
        uint height = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20, 4));
        // Values above int.MaxValue would turn negative in the int cast, so they are refused
        // first.
        if (width > int.MaxValue || height > int.MaxValue)
            throw new InvalidDataException("Invalid image dimensions.");
        Images.Check((int)width, (int)height);
    }

    /// <summary>
    /// Rejects a mark list that breaks the format's limits, throwing InvalidDataException on the
    /// first failure; Save runs it before writing and Load after reading.
    /// </summary>
    internal static void Validate(Mark[] marks)
    {
        if (marks == null || marks.Length > 10000)
            throw new InvalidDataException("Too many project annotations.");
        // Running total of pen points across all marks; ids catches a repeated Guid through
        // HashSet.Add returning false.
        int points = 0;
        HashSet<Guid> ids = [];
        string[] tools = ["Arrow", "Rectangle", "Ellipse", "Text", "Highlight",
            "Step", "Redact", "Blur", "Pen", "Line", "Callout"];
        foreach (Mark mark in marks)
        {
            if (mark == null || !tools.Contains(mark.Tool) || mark.Id == Guid.Empty
                || !ids.Add(mark.Id))
                throw new InvalidDataException("Invalid annotation identity or tool.");
            if (mark.GroupId is Guid group && group == Guid.Empty)
                throw new InvalidDataException("Invalid annotation group identity.");
            // Short-circuit evaluation adds to the total only after the null and per-mark checks
            // pass. Ten marks of 100,000 points reach exactly 1,000,000 and pass; one more point
            // fails.
            if (mark.Points == null || mark.Points.Length > 100000
                || (points += mark.Points.Length) > 1000000)
                throw new InvalidDataException("Too many pen points.");
            // Every listed numeric field and every point must be finite and within one million in
            // magnitude before the narrower range checks below.
            if (new[] { mark.X, mark.Y, mark.X2, mark.Y2, mark.Width, mark.FontSize,
                    mark.Radius, mark.Opacity, mark.FillOpacity, mark.Size,
                    mark.BoxWidth, mark.BoxHeight, mark.TextPadding }
                .Any(v => !double.IsFinite(v) || Math.Abs(v) > 1_000_000)
                || mark.Points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)
                    || Math.Abs(p.X) > 1_000_000 || Math.Abs(p.Y) > 1_000_000))
                throw new InvalidDataException("Invalid annotation coordinates.");
            if (mark.TextPadding < 0 || mark.TextPadding > 200
                || mark.Width < 0 || mark.Width > 1000
                || mark.FontSize < 1 || mark.FontSize > 1000
                || mark.Radius < 0 || mark.Size <= 0 || mark.Opacity < 0
                || mark.Opacity > 1 || mark.FillOpacity < 0 || mark.FillOpacity > 1
                || mark.BoxWidth <= 0 || mark.BoxHeight <= 0
                || mark.BlurStrength is < 1 or > 200)
                throw new InvalidDataException("Invalid annotation styling.");
            string[] decorations = ["None", "Arrow", "Open arrow", "Circle",
                "Diamond", "Square", "Bar"];
            // Null start or end decorations are allowed; any other value must be one of the listed
            // names.
            if (!double.IsFinite(mark.DecorationSize) || mark.DecorationSize is < 1 or > 100
                || (mark.StartDecoration != null && !decorations.Contains(mark.StartDecoration))
                || (mark.EndDecoration != null && !decorations.Contains(mark.EndDecoration)))
                throw new InvalidDataException("Invalid line decoration.");
            if (new[] { mark.ShadowX, mark.ShadowY, mark.ShadowSoftness, mark.ShadowOpacity,
                    mark.GlowSize, mark.GlowWidth, mark.GlowOpacity }
                .Any(v => !double.IsFinite(v))
                || Math.Abs(mark.ShadowX) > 100 || Math.Abs(mark.ShadowY) > 100
                || mark.ShadowSoftness is < 0 or > 100
                || mark.GlowWidth is < 0 or > 30 || mark.GlowSize is < 0 or > 100
                || mark.ShadowOpacity is < 0 or > 1 || mark.GlowOpacity is < 0 or > 1
                || !IsHex(mark.ShadowColour, true) || !IsHex(mark.GlowColour, true))
                throw new InvalidDataException("Invalid annotation effects.");
            // Text, RTF and font family must be present and bounded, and Shape and BlurStyle must
            // be one of the listed values. Fill and LabelColour also accept the alpha form.
            if (mark.Text == null || mark.Text.Length > 1_000_000
                || mark.Rtf == null || mark.Rtf.Length > RichTextEditor.MaximumRtfLength
                || mark.FontFamily == null || mark.FontFamily.Length > 200
                || !new[] { "Circle", "Square", "Rounded square", "Diamond" }.Contains(mark.Shape)
                || !new[] { "Soft", "Pixelate" }.Contains(mark.BlurStyle)
                || !IsHex(mark.Fill, true) || !IsHex(mark.LabelColour, true))
                throw new InvalidDataException("Invalid annotation text or colour.");
        }
    }

    /// <summary>
    /// Colours are stored as #RRGGBB; with alpha also as #AARRGGBB, the form the colour converter
    /// writes and the transparent Fill default takes. Names, short forms and null are refused.
    /// </summary>
    internal static bool IsHex(string? value, bool alpha = false) =>
        value is { Length: 7 or 9 } && value[0] == '#' && (alpha || value.Length == 7) && value.Skip(1).All(char.IsAsciiHexDigit);

    internal static void AtomicFile(string path, Action<FileStream> write)
    {
        string fullPath = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(fullPath)!;
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException(directory);
        // The temporary file sits in the target's own directory, and its random name together with
        // CreateNew means an existing file is never reused.
        string temp = Path.Combine(directory, ".jalralia-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            { write(stream); stream.Flush(true); }
            // Overwrites the target in one move. If write or the move throws, the finally block
            // deletes the temporary file; after a successful move it no longer exists.
            File.Move(temp, fullPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
