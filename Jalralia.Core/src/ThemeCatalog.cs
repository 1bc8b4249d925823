/*
 * Holds a fixed list of named color palettes written as "#RRGGBB" strings, looks one up by id, and
 * computes the contrast ratio between two such colors.
 */
using System.Linq;
namespace Jalralia.Core;
public sealed record ThemePalette(string Id,string Name,string Background,string Surface,string Elevated,string Text,string Muted,string Border,string Canvas,string Accent,string AccentText,string Selection);

public static class ThemeCatalog
{
    public static IReadOnlyList<ThemePalette> All { get; } = Array.AsReadOnly(new[]{
        new ThemePalette("obsidian","Obsidian + teal","#141B28","#1D2735","#283548","#E7EEF8","#AFBED1","#3E5067","#303C4E","#22D3AD","#08271F","#1C514D"),
        new ThemePalette("pearl","Pearl + cobalt","#F6F8FC","#FFFFFF","#E9EFFA","#18223A","#53627A","#CBD5E5","#E7ECF4","#2854DC","#FFFFFF","#DCE6FF"),
        new ThemePalette("dusk","Dusk + violet","#191827","#242236","#322D48","#F0EDF8","#B2ABC7","#4D4563","#302B43","#B3A1FF","#211831","#45365F"),
        new ThemePalette("electric","Jalralia Electric","#F3F7FD","#FFFFFF","#E4EBF1","#0B1634","#4C5C70","#008AA6","#D8E0E8","#1265DB","#FFFFFF","#DCECF4")
    });
    /// <summary>The first theme: Get's fallback and the Preferences.ThemeId default.</summary>
    public const string DefaultId = "obsidian";
    /// <summary>
    /// Ids match case-insensitively; a null or unknown id returns the first palette instead of
    /// failing.
    /// </summary>
    public static ThemePalette Get(string? id) => All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];
    /// <summary>
    /// Uses the WCAG relative-luminance and contrast-ratio formulas: each channel is linearized,
    /// channels are weighted into a luminance, and the lighter luminance is divided by the darker
    /// with 0.05 added to both, so the result runs from 1 for equal colors to 21 for black against
    /// white, in either argument order.
    /// </summary>
    public static double Contrast(string first, string second)
    {
        static double Luminance(string hex)
        {
            static double Channel(string value, int offset)
            {
                // Expects "#RRGGBB": offsets 1, 3 and 5 skip the leading '#' and read two hex
                // digits each, so a shorter or non-hex string throws.
                var channel = Convert.ToInt32(value.Substring(offset, 2), 16) / 255d;
                return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(hex, 1) + 0.7152 * Channel(hex, 3) + 0.0722 * Channel(hex, 5);
        }
        var a = Luminance(first); var b = Luminance(second);
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }
}
