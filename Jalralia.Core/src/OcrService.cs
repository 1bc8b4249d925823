/*
 * Runs an external OCR executable on a PNG image and returns its trimmed text output.
 * RecognizeAsync checks the size limits, writes the image into a fresh folder under the temp root,
 * and starts the helper with fixed arguments. It then reads stdout and stderr through ReadBounded
 * while waiting for the helper to exit. A linked token combines the caller's cancellation with the
 * per-call timeout. Kill is registered on that token and runs again during cleanup, so the
 * helper's process tree is stopped before the folder is deleted.
 */
using System.Diagnostics;
using System.Text;

namespace Jalralia.Core;

public sealed record OcrResult(string Text)
{
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
}

public sealed class OcrService(string executable, string data, string? tempRoot = null, TimeSpan? timeout = null)
{
    public const int MaxPngBytes = 33_554_432, MaxTextChars = 1_048_576;
    /// <summary>
    /// Paths are made absolute once, at construction. A blank data path is kept as it is, and later
    /// causes --tessdata-dir to be left off the command line.
    /// </summary>
    private readonly string executable = Path.GetFullPath(executable), data = string.IsNullOrWhiteSpace(data) ? data : Path.GetFullPath(data), tempRoot = tempRoot ?? Path.GetTempPath();
    private readonly TimeSpan timeout = timeout ?? TimeSpan.FromSeconds(60);

    /// <summary>
    /// Each side must be 1–16000 and the area at most 40,000,000 pixels, so 16000×2500 passes while
    /// 16000×2501 fails. The PNG itself must be between 1 byte and 32 MiB.
    /// </summary>
    public static bool ValidInput(int width, int height, long bytes) => width is > 0 and <= 16000 && height is > 0 and <= 16000 && (long)width * height <= 40_000_000L && bytes is > 0 and <= MaxPngBytes;

    public async Task<OcrResult> RecognizeAsync(byte[] png, int width, int height, CancellationToken cancellation = default)
    {
        if (!ValidInput(width, height, png.Length)) throw new ArgumentException("OCR image exceeds supported limits.");
        // Each call gets its own GUID folder, so concurrent recognitions never share one
        // region.png.
        string temp = Path.Combine(this.tempRoot, "Jalralia", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        string input = Path.Combine(temp, "region.png");
        using var timeoutSource = new CancellationTokenSource(this.timeout);
        using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeoutSource.Token);
        Process? process = null;
        CancellationTokenRegistration registration = default;
        try
        {
            await File.WriteAllBytesAsync(input, png, source.Token);
            var startInfo = new ProcessStartInfo(this.executable) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = temp, StandardOutputEncoding = Encoding.UTF8 };
            // With "stdout" as the output base, Tesseract writes the recognized text to standard
            // output, where ReadBounded collects it. The language is fixed to English.
            foreach (var argument in new[] { input, "stdout", "--psm", "3", "--dpi", "300", "--oem", "1", "-l", "eng" }) startInfo.ArgumentList.Add(argument);
            if (!string.IsNullOrWhiteSpace(data)) { startInfo.ArgumentList.Add("--tessdata-dir"); startInfo.ArgumentList.Add(data); }
            process = new Process { StartInfo = startInfo };
            if (!process.Start()) throw new InvalidOperationException("OCR could not start.");
            // Cancellation or timeout kills the helper, which closes its pipes and ends the reads
            // and the exit wait instead of leaving them blocked.
            registration = source.Token.Register(() => Kill(process));
            // Reading and waiting run together: blocking on the process before draining its pipes
            // would wedge a full output buffer for the whole timeout.
            var text = ReadBounded(process.StandardOutput, MaxTextChars, process, source.Token);
            var error = ReadBounded(process.StandardError, 64 * 1024, process, source.Token);
            await Task.WhenAll(process.WaitForExitAsync(source.Token), text, error);
            // Diagnostic drain caps memory even if Tesseract floods stderr.
            if (process.ExitCode != 0) throw new InvalidOperationException("OCR failed. " + (await error).Trim());
            return new((await text).Trim());
        }
        catch (Exception error) when (error is InvalidOperationException or OperationCanceledException)
        {
            // Killing the process surfaces as InvalidOperationException, and the wait itself as
            // OperationCanceledException; this maps either back to the caller's cancellation or to
            // a timeout.
            if (cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
            if (timeoutSource.IsCancellationRequested) throw new TimeoutException("OCR took too long.");
            // Any other failure, such as a non-zero exit code or oversized output, propagates
            // unchanged.
            throw;
        }
        catch (System.ComponentModel.Win32Exception) { throw new InvalidOperationException("OCR helper is unavailable."); }
        finally
        {
            registration.Dispose();
            // Kills again in case an exception left the helper running, and waits for it to exit
            // so that it no longer holds region.png when its folder is deleted.
            if (process is not null) { Kill(process, wait: true); process.Dispose(); }
            Directory.Delete(temp, true);
        }
    }

    private static void Kill(Process process, bool wait = false)
    {
        // Kill(true) ends the whole process tree. Exceptions from a process that has already gone
        // or cannot be signalled are ignored, so cleanup continues.
        try { if (!process.HasExited) process.Kill(true); if (wait) process.WaitForExit(); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private static async Task<string> ReadBounded(StreamReader reader, int limit, Process process, CancellationToken token)
    {
        var result = new StringBuilder();
        var buffer = new char[4096];
        // Reads in 4096-character chunks until the end of the stream. The limit is checked before
        // appending, so under MaxTextChars a total of exactly 1,048,576 characters is returned and
        // 1,048,577 fails.
        while (await reader.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false) is int read and > 0)
        {
            // Killing first also ends the other pipe and the exit wait, so Task.WhenAll surfaces
            // this exception. RecognizeAsync's catch rethrows it as it is, unless cancellation or
            // the timeout has also fired.
            if (result.Length + read > limit) { Kill(process); throw new InvalidOperationException("OCR output exceeded the safety limit. Try a smaller region."); }
            result.Append(buffer, 0, read);
        }
        return result.ToString();
    }
}
