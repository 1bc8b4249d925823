/*
 * Drives a usage repository until every catalogued achievement should unlock, then checks that
 * each unlocked id, and also an id the catalogue lacks, resolves to an achievement with messages.
 */
using Jalralia.Core;

namespace Jalralia.Core.Tests;

public class AchievementsTests
{
    [Fact]
    public void EveryUnlockedIdResolvesThroughTheCatalogue()
    {
        var folder = Path.Combine(Path.GetTempPath(), "jalralia-achievements-" + Guid.NewGuid().ToString("N"));
        try
        {
            var usage = new UsageRepository(folder);
            var unlocked = new List<string>();
            // Changed hands over the ids newly unlocked, so collecting them shows exactly what the
            // captures and edits earned.
            usage.Changed += ids => unlocked.AddRange(ids);
            var friday = new DateTime(2026, 1, 16, 17, 0, 0);
            for (var i = 0; i < 1000; i++) usage.Capture("area", friday);
            for (var i = 1; i <= 500; i++) usage.Edit("Arrow", i % 20, friday);
            Assert.Null(usage.Warning);
            // Comparing sorted sequences rather than sets means an id raised twice would fail, as
            // would a catalogued one never raised.
            Assert.Equal(Achievements.All.Select(a => a.Id).Order(), unlocked.Order());
            foreach (var id in unlocked)
            {
                var achievement = Achievements.Get(id);
                Assert.Equal(id, achievement.Id);
                Assert.NotEmpty(achievement.Messages);
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void AnUnknownIdStillGivesAnAchievement()
    {
        var achievement = Achievements.Get("from-a-later-version");
        Assert.DoesNotContain(achievement, Achievements.All);
        Assert.NotEmpty(achievement.Messages);
    }
}
