using System.Globalization;
namespace Jalralia.Core;

/// <summary>
/// Names and folders for exported images, shared by the Preferences export tab and every image
/// save. The rules follow Windows file names, where the app runs, on every platform.
/// </summary>
public static class ExportFiles
{
    private static readonly char[] Unsafe = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];
    /// <summary>
    /// What PinnedExportFolder holds while pinning is off: the setting's empty default. Nothing
    /// reads it until pinning is turned on again with a folder of its own.
    /// </summary>
    public const string DefaultSaveFolder = "";
    /// <summary>
    /// Gives "prefix-yyyyMMdd-HHmmss.png", or ".jpg" for JPEG, like the project and feedback file
    /// names. The prefix is the raw text of the prefix box, so it is made safe here. The invariant
    /// culture keeps the digits and calendar fixed.
    /// </summary>
    public static string FileName(string prefix, DateTime now, string? format) =>
        SafePrefix(prefix) + "-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + (format == "JPEG" ? ".jpg" : ".png");
    /// <summary>
    /// Drops control characters and those a file name cannot hold, trims, and keeps at most 60
    /// characters, the prefix box's limit. Nothing left gives the default "Capture".
    /// </summary>
    public static string SafePrefix(string text)
    {
        var safe = new string((text ?? "").Where(c => !char.IsControl(c) && !Unsafe.Contains(c)).ToArray()).Trim();
        safe = safe[..Math.Min(60, safe.Length)].TrimEnd();
        return safe.Length == 0 ? "Capture" : safe;
    }
    /// <summary>
    /// The full path of a typed folder. A blank, relative or malformed path throws
    /// ArgumentException with a message for the user, so the Preferences dialog stays open and
    /// nothing is saved.
    /// </summary>
    public static string SafeFolder(string text)
    {
        var folder = (text ?? "").Trim();
        if (folder.Length == 0) throw new ArgumentException("Choose a save folder.");
        if (!Path.IsPathFullyQualified(folder)) throw new ArgumentException($"\"{folder}\" is not a full folder path. Enter one that starts with a drive, such as C:\\Screenshots.");
        var malformed = new ArgumentException($"\"{folder}\" is not a valid folder path. Folder names cannot hold < > : \" | ? * or control characters.");
        if (folder.Any(char.IsControl)) throw malformed;
        var full = Path.GetFullPath(folder);
        if (full[Path.GetPathRoot(full)!.Length..].Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(part => part.IndexOfAny(Unsafe) >= 0)) throw malformed;
        return full;
    }
}
