namespace Jalralia.Core;

/// <summary>
/// The editor's open documents in tab order and the one that is active. The window owns the
/// documents' view state; this class only decides which tab is open, current and next, so the
/// rules of opening, cycling and closing hold for any document type.
/// </summary>
public sealed class DocumentTabs<T> where T : class
{
    private readonly List<T> items = [];
    public IReadOnlyList<T> Items => items;
    /// <summary>
    /// Null only once the last tab is closed, which the window takes as its cue to close.
    /// </summary>
    public T? Active { get; private set; }
    /// <summary>
    /// A new tab goes to the end and becomes active at once, so the first document is active
    /// without a separate Activate call.
    /// </summary>
    public T Open(T item)
    {
        items.Add(item);
        return Active = item;
    }
    public T Activate(T item)
    {
        IndexOf(item);
        return Active = item;
    }
    /// <summary>
    /// Wraps at both ends, so Ctrl+Tab on the last tab returns to the first. The active tab does
    /// not change here: the caller switches to the result.
    /// </summary>
    public T? Cycle(int direction)
    {
        if (items.Count == 0) return null;
        var index = Active is null ? 0 : items.IndexOf(Active);
        return items[((index + direction) % items.Count + items.Count) % items.Count];
    }
    /// <summary>
    /// A refused confirmation leaves every tab as it was. Closing the active tab makes the tab
    /// that takes its place active, or the new last tab when it was the last.
    /// </summary>
    public bool Close(T item, Func<T, bool> confirm)
    {
        IndexOf(item);
        if (!confirm(item)) return false;
        Remove(item);
        return true;
    }
    /// <summary>
    /// Tabs are asked in tab order and each confirmed tab is removed before the next is asked, so
    /// a refusal keeps only the tabs not yet closed and the window stays open.
    /// </summary>
    public bool CloseAll(Func<T, bool> confirm)
    {
        foreach (var item in items.ToArray())
        {
            if (!confirm(item)) return false;
            Remove(item);
        }
        return true;
    }
    private void Remove(T item)
    {
        var index = IndexOf(item);
        items.RemoveAt(index);
        if (ReferenceEquals(Active, item)) Active = items.Count == 0 ? null : items[Math.Min(index, items.Count - 1)];
    }
    /// <summary>
    /// Tabs are matched by reference, as the window's documents have no equality of their own.
    /// </summary>
    private int IndexOf(T item)
    {
        var index = items.FindIndex(x => ReferenceEquals(x, item));
        return index >= 0 ? index : throw new ArgumentException("The document is not open in this editor.", nameof(item));
    }
}
