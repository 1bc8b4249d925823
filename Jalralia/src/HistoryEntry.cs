/*
 * Immutable history record: identifier, creation time, title, thumbnail path and pixel size, all
 * set only during initialisation.
 */
namespace Jalralia;

public sealed class HistoryEntry
{
    public string Id { get; init; } = "";
    public DateTime Created { get; init; }
    public string Title { get; init; } = "";
    public string ThumbnailPath { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
}
