/*
 * Tests building export file names from a prefix, a timestamp and a format, cleaning a prefix into
 * file-name text, and accepting only absolute, well-formed export folders.
 */
using Jalralia.Core;

namespace Jalralia.Core.Tests;

public class ExportFilesTests
{
    /// <summary>
    /// Names follow prefix-yyyyMMdd-HHmmss; a null format gives .png, JPEG gives .jpg, a blank
    /// prefix becomes Capture, and colons, angle brackets and question marks are dropped.
    /// </summary>
    [Theory]
    [InlineData("Capture", null, "Capture-20260304-050607.png")]
    [InlineData(" Team: <notes>? ", "JPEG", "Team notes-20260304-050607.jpg")]
    [InlineData("", "PNG", "Capture-20260304-050607.png")]
    public void FileNamesCarryPrefixTimeAndFormat(string prefix, string? format, string expected) =>
        Assert.Equal(expected, ExportFiles.FileName(prefix, new DateTime(2026, 3, 4, 5, 6, 7), format));

    [Theory]
    [InlineData("a/b\\c|d*e\"f", "abcdef")]
    [InlineData("line\r\nbreak\t", "linebreak")]
    [InlineData(" ?*: ", "Capture")]
    public void SafePrefixKeepsOnlyFileNameCharacters(string text, string expected) =>
        Assert.Equal(expected, ExportFiles.SafePrefix(text));

    /// <summary>
    /// 59 x's, a space and 10 y's cut to sixty characters end in that space, which is then trimmed,
    /// leaving the 59 x's.
    /// </summary>
    [Fact]
    public void SafePrefixKeepsSixtyCharacters() =>
        Assert.Equal(new string('x', 59), ExportFiles.SafePrefix(new string('x', 59) + " " + new string('y', 10)));

    [Fact]
    public void SafeFolderGivesTheFullPath()
    {
        var folder = Path.Combine(Path.GetTempPath(), "shots", "..", "exports");
        // Surrounding spaces are trimmed and the shots/.. step is resolved away.
        Assert.Equal(Path.Combine(Path.GetTempPath(), "exports"), ExportFiles.SafeFolder("  " + folder + " "));
    }

    [Theory]
    [InlineData("   ")]
    [InlineData("Screenshots")]
    [InlineData("exports/today")]
    public void SafeFolderRefusesBlankAndRelativePaths(string text) =>
        Assert.Throws<ArgumentException>(() => ExportFiles.SafeFolder(text));

    [Theory]
    [InlineData("shots|today")]
    [InlineData("what?")]
    [InlineData("tab\there")]
    public void SafeFolderRefusesMalformedNames(string name) =>
        Assert.Throws<ArgumentException>(() => ExportFiles.SafeFolder(Path.Combine(Path.GetTempPath(), name)));
}
