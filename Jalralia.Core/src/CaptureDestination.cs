/*
 * Resolves capture output flags. Clipboard-only always copies and turns off both the editor and
 * history retention.
 */
namespace Jalralia.Core;

public sealed record CaptureDestination(
    bool Copy,
    bool ClipboardOnly,
    bool OpenEditor,
    bool RetainHistory)
{
    public static CaptureDestination Resolve(
        bool clipboardOnly,
        bool autoCopy,
        bool openEditor,
        bool history) =>
        new(clipboardOnly || autoCopy,
            clipboardOnly,
            !clipboardOnly && openEditor,
            !clipboardOnly && history);
}
