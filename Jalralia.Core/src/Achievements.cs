namespace Jalralia.Core;

/// <summary>
/// One milestone. Messages holds the punchlines a notice or share card picks from, so it always
/// has at least one. Id also names the saved share card file, and Name follows "Jalralia · " in
/// the tray text, so names stay short.
/// </summary>
public sealed record Achievement(string Id, string Name, string Description, string[] Messages);

/// <summary>
/// The catalogue of the ids UsageStatistics unlocks, in display order. Descriptions state the rule
/// that earns each one.
/// </summary>
public static class Achievements
{
    public static IReadOnlyList<Achievement> All { get; } = Array.AsReadOnly(new[]
    {
        new Achievement("captures-10", "Snap Happy", "Take 10 captures.", ["Ten captures in. The habit is forming.", "Double digits already."]),
        new Achievement("captures-50", "Fifty Frames", "Take 50 captures.", ["Fifty captures and counting.", "Your screen has no secrets left."]),
        new Achievement("captures-100", "Century", "Take 100 captures.", ["One hundred captures. Take a bow.", "Triple digits, zero fuss."]),
        new Achievement("captures-250", "Quarter Thousand", "Take 250 captures.", ["250 captures. Explaining things is your thing.", "A quarter of a thousand pictures worth a thousand words each."]),
        new Achievement("captures-500", "Five Hundred Club", "Take 500 captures.", ["500 captures. The club welcomes you.", "Half a thousand moments, clearly explained."]),
        new Achievement("captures-1000", "Thousand Captures", "Take 1,000 captures.", ["One thousand captures. Legendary.", "A thousand screenshots and still going."]),
        new Achievement("weekly-50", "Busy Week", "Take 50 captures in one week (Monday–Sunday).", ["Fifty captures in a week. Busy is an understatement.", "This week had a lot to show."]),
        new Achievement("weekly-100", "Power Week", "Take 100 captures in one week (Monday–Sunday).", ["A hundred captures in one week. Remarkable.", "This week, everything got explained."]),
        new Achievement("arrow-addict", "Arrow Addict", "Add 500 arrows to your captures.", ["500 arrows. Nobody can miss the point.", "Look here. And here. And here."]),
        new Achievement("friday-survivor", "Friday Survivor", "Take 50 captures on one Friday.", ["Fifty captures on a Friday. You made it to the weekend.", "Friday tried. You captured it anyway."]),
        new Achievement("perfectionist", "The Perfectionist", "Commit 15 edits to one screenshot in a single editor session.", ["Fifteen edits on one screenshot. Every pixel in its place.", "Good enough was never the goal."])
    });
    /// <summary>
    /// Never null, because unlock notices use the result directly inside the capture path. An id
    /// the catalogue does not hold gets a plain notice of its own rather than another milestone's
    /// name.
    /// </summary>
    public static Achievement Get(string id) =>
        All.FirstOrDefault(a => a.Id == id) ?? new Achievement(id, "Achievement", "A milestone from another version of Jalralia.", ["Achievement unlocked."]);
}
