/*
 * Runs text recognition through an external helper process and checks what callers see: recognised
 * text, clear messages when the helper is missing, fails or floods output, refusal of bad image
 * sizes, and a distinction between timing out and being cancelled. After each run, no working
 * folder may remain under the root's Jalralia directory.
 */
namespace Jalralia.Core.Tests;

/// <summary>
/// Real recognition runs Debian's tesseract (installed by .ci/run); the error paths use small
/// shell scripts as the helper.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class OcrServiceTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("jalralia-ocr-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Writes body into an executable sh script in the temp root and passes it as the helper, with
    /// the root also given for both folder arguments.
    /// </summary>
    private OcrService Helper(string body, TimeSpan? timeout = null)
    {
        var script = Path.Combine(root, Guid.NewGuid().ToString("N") + ".sh");
        File.WriteAllText(script, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new OcrService(script, root, root, timeout);
    }

    [Fact]
    public async Task RecognizesPrintedLine()
    {
        var png = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "ocr-line.png"));
        var result = await new OcrService("/usr/bin/tesseract", "/usr/share/tesseract-ocr/5/tessdata", root).RecognizeAsync(png, 440, 60);
        Assert.Equal("Jalralia reads this line", result.Text);
        // The per-run working folder under root/Jalralia must be gone once recognition finishes.
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "Jalralia")));
    }

    [Fact]
    public async Task MissingHelperIsUnavailable()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new OcrService(Path.Combine(root, "missing"), root, root).RecognizeAsync([1], 1, 1));
        Assert.Equal("OCR helper is unavailable.", error.Message);
    }

    /// <summary>
    /// The helper's stderr is appended to the failure message, and about 1.1 MB of output trips the
    /// output limit.
    /// </summary>
    [Theory]
    [InlineData("echo 'bad image' >&2; exit 3", "OCR failed. bad image")]
    [InlineData("head -c 1100000 /dev/zero | tr '\\0' a", "OCR output exceeded the safety limit. Try a smaller region.")]
    public async Task FailingHelperReportsAndCleansUp(string body, string message)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Helper(body).RecognizeAsync([1], 1, 1));
        Assert.Equal(message, error.Message);
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "Jalralia")));
    }

    /// <summary>
    /// Both a 16000 by 16000 size and an empty buffer are refused with ArgumentException.
    /// </summary>
    [Theory]
    [InlineData(16000, 16000, 1)]
    [InlineData(10, 10, 0)]
    public async Task OversizedInputIsRejected(int width, int height, int bytes)
    {
        await Assert.ThrowsAsync<ArgumentException>(() => Helper("exit 0").RecognizeAsync(new byte[bytes], width, height));
    }

    [Fact]
    public async Task SlowHelperTimesOutButCallerCancellationStaysCancellation()
    {
        var error = await Assert.ThrowsAsync<TimeoutException>(() => Helper("sleep 30", TimeSpan.FromMilliseconds(300)).RecognizeAsync([1], 1, 1));
        Assert.Equal("OCR took too long.", error.Message);
        using var caller = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var cancelled = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Helper("sleep 30").RecognizeAsync([1], 1, 1, caller.Token));
        // The exception must carry the caller's own token, so callers can tell their cancellation
        // apart from the 300 ms timeout above.
        Assert.Equal(caller.Token, cancelled.CancellationToken);
    }
}
