/*
 * Chooses which app icon style to show: a fixed catalog of regular and seasonal styles, a yearly
 * event calendar, and two queries over that calendar. Resolve returns a seasonal id when automatic
 * switching is on and an enabled event falls on the given local date; otherwise it returns the
 * normal id passed through Get. Next finds the soonest enabled event on or after a date. Both
 * queries rank events that share a day by their position in Styles, and both take their dates from
 * Events, which calls Easter for the one date computed here.
 */
namespace Jalralia.Core;

public static class IconCalendar
{
    // Order is the display order for the settings pickers: regular choices come first,
    // followed by seasonal events.
    public static readonly IconStyle[] Styles = new[]
    {
        // Regular looks
        new IconStyle("teal", "Teal", "#22D3AD"),
        new IconStyle("blue", "Electric blue", "#56A3FF"),
        new IconStyle("violet", "Violet", "#B49CFF"),
        new IconStyle("coral", "Coral", "#FF8E87"),
        new IconStyle("gold", "Gold", "#FFD166"),
        new IconStyle("mono", "Monochrome", "#F4F7FA"),
        // Seasonal and cultural icons
        new IconStyle("new-year", "New Year", "#FFD166"),
        new IconStyle("valentine", "Valentine’s Day", "#FF8EAF"),
        new IconStyle("easter", "Easter", "#B9A0FF"),
        new IconStyle("diwali", "Diwali", "#FFC75F"),
        new IconStyle("july-four", "Independence Day (4 July)", "#70ADFF"),
        new IconStyle("st-patrick", "St Patrick’s Day", "#67DF92"),
        new IconStyle("halloween", "Halloween", "#FFAD53"),
        new IconStyle("christmas", "Christmas", "#80DEA5")
    };

    /// <summary>The first regular style: Get's fallback and the Preferences.IconStyle default.</summary>
    public const string DefaultId = "teal";
    /// <summary>
    /// Any id not found in Styles, null included, falls back to Styles[0], so callers always get a
    /// usable style.
    /// </summary>
    public static IconStyle Get(string id) => Styles.FirstOrDefault(x => x.Id == id) ?? Styles[0];

    public static IEnumerable<IconEvent> Events(int year, string region)
    {
        // Years outside 1900–9998 produce no events at all. Every date is built at midnight, which
        // is why Resolve and Next compare against localDate.Date.
        if (year is < 1900 or > 9998) yield break;
        yield return new("new-year", new(year, 1, 1));
        yield return new("valentine", new(year, 2, 14));
        yield return new("st-patrick", new(year, 3, 17));
        yield return new("easter", Easter(year));
        yield return new("july-four", new(year, 7, 4));
        yield return new("halloween", new(year, 10, 31));
        yield return new("christmas", new(year, 12, 25));
        // Diwali is listed only for 2026 and 2027, and any other year has no diwali entry. In 2027
        // the region value "india" moves it from 28 to 29 October.
        if (year == 2026) yield return new("diwali", new(year, 11, 8));
        if (year == 2027) yield return new("diwali", new(year, 10, region == "india" ? 29 : 28));
    }

    public static string Resolve(string normal, bool automatic, IEnumerable<string>? enabled, string region, DateTime localDate)
    {
        if (automatic && enabled is not null)
        {
            var ids = enabled.ToHashSet();
            // When several enabled events fall on the same day, the one listed earliest in Styles
            // wins. If none match, control falls through to the normal style.
            var today = Events(localDate.Year, region).Where(x => x.Date == localDate.Date && ids.Contains(x.Id)).OrderBy(x => Array.FindIndex(Styles, s => s.Id == x.Id)).FirstOrDefault();
            if (today is not null) return today.Id;
        }
        return Get(normal).Id;
    }

    public static IconEvent? Next(DateTime localDate, IEnumerable<string>? enabled, string region)
    {
        var ids = (enabled ?? Array.Empty<string>()).ToHashSet();
        // Scans the current year and the next, so an event early next year is still found. The
        // count drops to 1 for 9998 and to 0 for 9999, so no year beyond DateTime's range is
        // requested. A null enabled list gives an empty set, and the result is then null.
        return Enumerable.Range(localDate.Year, Math.Min(2, 9999 - localDate.Year))
            .SelectMany(y => Events(y, region))
            .Where(x => x.Date >= localDate.Date && ids.Contains(x.Id))
            .OrderBy(x => x.Date).ThenBy(x => Array.FindIndex(Styles, s => s.Id == x.Id))
            .FirstOrDefault();
    }

    // Meeus/Jones/Butcher anonymous Gregorian algorithm, Sunday Easter.
    public static DateTime Easter(int year)
    {
        // The final expression adds 114, which is 93 days for three 31-day months plus 21. Integer
        // division by 31 then yields the month, and the remainder plus one yields the day.
        int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
        // Month and day come from one value: for 2024, h + l - 7m + 114 = 123, giving month 123 / 31
        // = 3 and day 123 % 31 + 1 = 31.
        return new(year, (h + l - 7 * m + 114) / 31, (h + l - 7 * m + 114) % 31 + 1);
    }
}
