using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace Jalralia;

/// <summary>
/// Writes the feedback report ZIP that the user sends on by hand: feedback.json with the
/// explanation, and each selected screenshot as its own PNG entry. Nothing is uploaded.
/// </summary>
public static class FeedbackArchive
{
    public static void Save(string path, string kind, string title, string description, FeedbackAttachment[] attachments, string diagnostics, string version)
    {
        var report = new Dictionary<string, string> { ["kind"] = kind, ["title"] = title, ["description"] = description, ["version"] = version };
        // An empty string means the user unticked the diagnostic details, so none are written.
        if (diagnostics.Length > 0) report["diagnostics"] = diagnostics;
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(report, new JsonSerializerOptions
        {
            // The report is read by a person, so accented and other non-ASCII text stays readable.
            WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        // Written through a temporary file and a move, so a failed export leaves no half ZIP. The
        // archive is closed before AtomicFile flushes the stream it leaves open.
        ProjectFiles.AtomicFile(path, stream =>
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
            Add(zip, "feedback.json", json);
            foreach (var attachment in attachments) Add(zip, attachment.Name, attachment.Png);
        });
    }

    static void Add(ZipArchive zip, string name, byte[] bytes)
    {
        using var entry = zip.CreateEntry(name).Open();
        entry.Write(bytes);
    }
}
