namespace Jalralia;

/// <summary>
/// Filled icon path data by icon name, for Ui.Icon. No filled icon art ships with the project, so
/// every name returns null and Ui.Icon draws its own stroke icon instead. Path data added here
/// would be drawn filled with the nonzero rule, scaled into 18 × 18.
/// </summary>
public static class FluentIcons
{
    public static string? Path(string name) => null;
}
