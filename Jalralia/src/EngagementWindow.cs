/*
 * A window that shows local capture counts, the best day, favourite method and tool, any warning
 * from the usage store, and the full list of achievements with their locked or unlocked state. Its
 * content is rebuilt from store.Usage.Data each time the window is activated. Because of this, the
 * figures pick up changes made while another window, such as the share card dialog, had focus.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Jalralia.Core;

namespace Jalralia;

/// <summary>
/// Transparent local usage and achievement summary. No account, network, cloud sync or hidden tracking.
/// </summary>
public sealed class EngagementWindow : Window
{
    private readonly Store store;
    private readonly StackPanel body = new() { Margin = new Thickness(22) };

    public EngagementWindow(Store store)
    {
        this.store = store;
        Title = "Jalralia · Statistics and achievements";
        Width = 850;
        // The height is capped so that the window fits the work area, with a 40-pixel margin.
        Height = Math.Min(830, SystemParameters.WorkArea.Height - 40);
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Ui.Theme(this);
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Render();
        // Render is called again on each activation; it clears the body first, so sections are
        // never duplicated.
        Activated += (_, _) => Render();
    }

    private void Render()
    {
        // The whole layout is rebuilt instead of updated piece by piece, which keeps every count
        // consistent with one read of the data.
        body.Children.Clear();
        var data = store.Usage.Data;
        // One timestamp is used for every period, so Today, This week and This month all refer to
        // the same moment.
        var now = DateTime.Now;
        body.Children.Add(Ui.Label("Your capture story", 26));
        body.Children.Add(Ui.Caption("Local statistics · No account or cloud tracking · Counts begin with version 0.7.0"));

        var cards = new UniformGrid { Columns = 4, Margin = new Thickness(0, 15, 0, 15) };
        // The four period totals are shown as cards in a single row of four columns, each
        // formatted with group separators.
        foreach (var (label, value) in new (string Label, long Value)[]
        {
            ("Total", data.Total), ("Today", data.Today(now)), ("This week", data.ThisWeek(now)),
            ("This month", data.ThisMonth(now)),
        })
        {
            var inner = new StackPanel { Margin = new Thickness(12) };
            inner.Children.Add(Ui.Label(value.ToString("N0"), 30));
            inner.Children.Add(Ui.Caption(label));
            cards.Children.Add(new Border { Child = inner, Background = Ui.Panel, CornerRadius = new CornerRadius(10), Margin = new Thickness(4) });
        }
        body.Children.Add(cards);
        // A best day stored as yyyy-MM-dd is shown as a long date with its count from
        // CapturesByDay; any other value, including one that does not parse, is shown as stored.
        string best = DateTime.TryParseExact(data.BestDay, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? $"{day:dd MMMM yyyy} · {data.CapturesByDay[data.BestDay]:N0} captures"
            : data.BestDay;
        body.Children.Add(Ui.Label("Most productive day: " + best, 15));
        body.Children.Add(Ui.Caption("Favourite capture method: " + data.FavouriteMethod +
                                     "    ·    Most used annotation tool: " + data.FavouriteTool));
        if (store.Usage.Warning != null) body.Children.Add(Ui.Caption(store.Usage.Warning));

        body.Children.Add(Ui.Label($"Achievements · {data.Unlocked.Count} / {Achievements.All.Count}", 21));
        body.Children.Add(Ui.Caption("Weekly goals run Monday–Sunday. The Friday Survivor requires 50 captures on one Friday. The Perfectionist counts committed edits in one screenshot's editor session."));
        foreach (Achievement award in Achievements.All)
        {
            bool unlocked = data.Unlocked.ContainsKey(award.Id);
            var row = new DockPanel { Margin = new Thickness(12) };
            // The share button is added before the text because a DockPanel gives its last child
            // the remaining space, so the text fills whatever room is left by the button docked on
            // the right.
            if (unlocked)
            {
                // The card window is opened as modal and owned by this window; activation brings
                // this window back and refreshes it when the card closes.
                var share = Ui.Button("Create share card", () => new AchievementCardWindow(store, award) { Owner = this }.ShowDialog());
                DockPanel.SetDock(share, Dock.Right);
                row.Children.Add(share);
            }
            var text = new StackPanel();
            text.Children.Add(Ui.Label((unlocked ? "✓  " : "○  ") + award.Name, 17));
            text.Children.Add(Ui.Caption(award.Description + (unlocked ? " · Unlocked " + data.Unlocked[award.Id].ToString("dd/MM/yyyy") : " · Locked")));
            row.Children.Add(text);
            body.Children.Add(new Border { Child = row, Background = Ui.Panel, CornerRadius = new CornerRadius(10), Margin = new Thickness(3, 6, 3, 6) });
        }
    }
}
