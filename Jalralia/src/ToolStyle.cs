namespace Jalralia;

/// <summary>
/// A saved quick style: a named annotation appearance for one tool (Style.Tool), kept in
/// quick-styles.json. The properties are settable because the JSON options skip read-only ones
/// and QuickStyles renames and favourites the loaded items in place; Style stays null when the
/// file leaves it out, which QuickStyles rejects.
/// </summary>
public sealed class ToolStyle
{
    public string Name { get; set; } = "";
    public Mark Style { get; set; } = null!;
    public bool Favourite { get; set; }
}
