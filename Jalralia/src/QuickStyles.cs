/*
 * Stores named per-tool styles as JSON in quick-styles.json under the store's data folder. Load is
 * lenient: it logs a bad file and returns an empty list. Every change reads through ForUpdate,
 * which throws on a bad file, changes the list in memory, and passes it to Save. Save validates
 * the list and writes the file atomically, so a rejected change leaves the stored file as it was.
 * Each stored style keeps only appearance, because Appearance removes text, points, coordinates
 * and ids.
 */
using System.IO;
namespace Jalralia;

public static class QuickStyles
{
    /// <summary>
    /// This limit applies both when reading a file and to the serialized size before a write.
    /// </summary>
    private const int MaxBytes = 4 * 1024 * 1024;
    private static string PathFor(Store store) => Path.Combine(store.DataPath, "quick-styles.json");

    private static void Validate(List<ToolStyle> styles)
    {
        // Names must already be trimmed, and contain one to 60 characters; at most 100 styles are
        // kept across all tools.
        if (styles.Count > 100 || styles.Any(s => s is null || s.Style is null ||
            string.IsNullOrWhiteSpace(s.Name) || s.Name.Trim() != s.Name || s.Name.Length > 60))
            throw new InvalidDataException("Keep at most 100 named styles, with names of one to 60 characters.");
        // The newline separates tool from name in the grouping key, so names only clash within one
        // tool, and case is ignored.
        if (styles.GroupBy(s => s.Style.Tool + "\n" + s.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw new InvalidDataException("Each tool's style names must be unique.");
        ProjectFiles.Validate(styles.Select(s => s.Style).ToArray());
    }

    private static List<ToolStyle> Read(string path)
    {
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (new FileInfo(path).Length > MaxBytes) throw new InvalidDataException("Saved styles are too large.");
        var loaded = System.Text.Json.JsonSerializer.Deserialize<List<ToolStyle>>(File.ReadAllText(path), ProjectFiles.Json)
                     ?? throw new InvalidDataException("Missing saved styles.");
        Validate(loaded);
        return loaded;
    }

    public static List<ToolStyle> Load(Store store)
    {
        string path = PathFor(store);
        if (!File.Exists(path)) return [];
        try { return Read(path); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or ArgumentException)
        {
            StartupLog.Record($"Quick styles could not be loaded: {ex}");
            return [];
        }
    }

    // Mutating commands must fail on malformed existing data rather than replacing it with []
    public static List<ToolStyle> ForUpdate(Store store)
    {
        string path = PathFor(store);
        return File.Exists(path) ? Read(path) : [];
    }

    public static void Save(Store store, List<ToolStyle> styles)
    {
        Validate(styles);
        byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(styles, ProjectFiles.Json);
        if (bytes.Length > MaxBytes) throw new InvalidOperationException("Saved styles are too large.");
        ProjectFiles.AtomicFile(PathFor(store), s => s.Write(bytes));
    }

    private static ToolStyle Find(List<ToolStyle> styles, string tool, string name) =>
        styles.FirstOrDefault(s => s.Style.Tool == tool && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("This saved style no longer exists.");

    private static string AvailableName(List<ToolStyle> styles, string tool, string name)
    {
        // The base is cut to 50 characters so a suffix such as " (12)" keeps the name within 60.
        // If "Red" and "Red (2)" exist, the result is "Red (3)"; a free name is returned
        // unchanged.
        string baseName = name.Length > 50 ? name[..50] : name;
        string candidate = name;
        int suffix = 2;
        while (styles.Any(s => s.Style.Tool == tool && s.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
            candidate = $"{baseName} ({suffix++})";
        return candidate;
    }

    /// <summary>Strip content, geometry and identity: only visual treatment remains.</summary>
    private static Mark Appearance(Mark mark)
        => mark with { Id = Guid.NewGuid(), GroupId = null, Text = "", Rtf = "", Points = [], X = 0, Y = 0, X2 = 0, Y2 = 0 };

    public static string Create(Store store, string name, Mark mark)
    {
        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 60) throw new ArgumentException("Enter a style name of one to 60 characters.");
        var styles = ForUpdate(store);
        // A clashing name is given a numbered suffix instead of being rejected.
        name = AvailableName(styles, mark.Tool, name);
        styles.Add(new ToolStyle { Name = name, Style = Appearance(mark) });
        Save(store, styles);
        return name;
    }

    public static void Rename(Store store, string tool, string name, string replacement)
    {
        // The replacement is not length-checked here; an empty or too-long name fails in Save's
        // validation, and the file stays as it was.
        replacement = replacement.Trim();
        var styles = ForUpdate(store);
        var target = Find(styles, tool, name);
        if (styles.Any(s => !ReferenceEquals(s, target) && s.Style.Tool == tool &&
                            s.Name.Equals(replacement, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("That style name is already in use for this tool.");
        target.Name = replacement;
        Save(store, styles);
    }

    public static void Duplicate(Store store, string tool, string name)
    {
        var styles = ForUpdate(store);
        var found = Find(styles, tool, name);
        // The copy is named from the requested name; because that name already exists, it always
        // gets a numbered suffix.
        styles.Add(new ToolStyle { Name = AvailableName(styles, tool, name), Style = Appearance(found.Style),
            Favourite = found.Favourite });
        Save(store, styles);
    }

    public static void Favourite(Store store, string tool, string name, bool favourite)
    {
        var styles = ForUpdate(store);
        Find(styles, tool, name).Favourite = favourite;
        Save(store, styles);
    }

    public static void Export(Store store, string path)
    {
        // Styles are stripped again on export, so the file carries only appearance with new ids.
        var styles = ForUpdate(store)
            .Select(s => new ToolStyle { Name = s.Name, Favourite = s.Favourite, Style = Appearance(s.Style) }).ToList();
        Validate(styles);
        byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(styles, ProjectFiles.Json);
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Saved styles are too large.");
        ProjectFiles.AtomicFile(path, s => s.Write(bytes)); // never let a failed export truncate the destination
    }

    public static int Import(Store store, string path)
    {
        // The incoming file passes the same size, JSON and name checks as the local file before
        // anything is merged.
        var incoming = Read(path);
        var styles = ForUpdate(store);
        foreach (var item in incoming)
            styles.Add(new ToolStyle { Name = AvailableName(styles, item.Style.Tool, item.Name),
                Favourite = item.Favourite, Style = Appearance(item.Style) });
        // If the merge exceeds 100 styles, Save throws and none of the import is kept.
        Save(store, styles);
        // The count is the number of styles read from the file, which equals the number added.
        return incoming.Count;
    }

    /// <summary>Apply a chosen style's treatment to an existing annotation, preserving its content and identity.</summary>
    public static Mark Apply(Mark appearance, Mark target, bool preserveGeometry = true)
        => appearance with
        {
            Id = target.Id,
            GroupId = target.GroupId,
            Tool = target.Tool,
            Size = preserveGeometry ? target.Size : appearance.Size,
            X = target.X,
            Y = target.Y,
            X2 = target.X2,
            Y2 = target.Y2,
            Points = target.Points,
            Text = target.Text,
            Rtf = target.Rtf,
            BoxWidth = target.BoxWidth,
            BoxHeight = target.BoxHeight,
        };
}
