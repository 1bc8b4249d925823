/*
 * Keeps usage statistics in statistics.json inside a given folder, loading it once at construction
 * and rewriting it after each recorded capture or edit. Listed read, update and save failures are
 * caught and reported through Warning rather than thrown. Capture and Edit both go through Update,
 * which applies the change to Data, saves it and raises Changed with the strings the change
 * returned.
 */
using System.Text.Json;
namespace Jalralia.Core;
public sealed class UsageRepository
{
    private readonly string path;
    public UsageStatistics Data { get; private set; } = new();
    public string? Warning { get; private set; }
    public event Action<IReadOnlyList<string>>? Changed;
    public UsageRepository(string directory)
    {
        path = Path.Combine(directory, "statistics.json");
        try
        {
            Directory.CreateDirectory(directory);
            if (File.Exists(path))
            {
                // A file holding JSON null deserializes to null and is turned into
                // InvalidDataException so it joins the recovery path below.
                Data = JsonSerializer.Deserialize<UsageStatistics>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty statistics");
                Data.Validate();
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or InvalidDataException)
        {
            Data = new();
            Warning = "Local statistics could not be read. Existing data was preserved; new counters start here.";
            // The unreadable file is copied aside under a unique name because the next successful
            // Update overwrites statistics.json with the fresh counters; if the copy fails, the
            // warning says statistics are unavailable.
            try { if (File.Exists(path)) File.Copy(path, path + ".invalid-" + Guid.NewGuid().ToString("N")); } catch { Warning = "Local statistics are unavailable. Check access to the Data folder."; }
        }
    }
    public void Capture(string method, DateTime now) => Update(() => Data.RecordCapture(method, now));
    public void Edit(string tool, int edits, DateTime now) => Update(() => Data.RecordEdit(tool, edits, now));
    /// <summary>
    /// If the change throws OverflowException or InvalidOperationException, nothing is saved and
    /// Changed is not raised.
    /// </summary>
    private void Update(Func<List<string>> change)
    {
        List<string> achievements;
        try { achievements = change(); }
        catch (Exception error) when (error is OverflowException or InvalidOperationException)
        {
            Warning = "Statistics could not be updated. Your screenshot and edits remain available.";
            return;
        }
        try
        {
            // Writing a temporary file and then moving it over the target means a failed write
            // leaves the previous statistics.json in place.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, true);
            // A successful save clears any earlier warning, including one left by loading.
            Warning = null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Statistics are intentionally secondary to the user's screenshot and must not block capture.
            Warning = "Statistics are available for this session but could not be saved. Check access to the Data folder.";
        }
        // Raised even when saving failed, since Data already holds the change in memory.
        Changed?.Invoke(achievements);
    }
}
