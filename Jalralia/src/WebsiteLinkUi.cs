using System.Windows;
using System.Windows.Controls;
using Jalralia.Core;

namespace Jalralia;

/// <summary>
/// The "Website link" tab of Preferences: links, refreshes and disconnects a website profile.
/// </summary>
public static class WebsiteLinkUi
{
    /// <summary>
    /// The website is reached through JALRALIA_PROFILE_ORIGIN when it is set, for instance at the
    /// stand-in under stubs/; otherwise a placeholder origin. Read on each use, so a malformed value
    /// fails inside the button that needs it and reaches the user as an error.
    /// </summary>
    public static Uri Origin => new(Environment.GetEnvironmentVariable("JALRALIA_PROFILE_ORIGIN") is { Length: > 0 } origin ? origin : "https://profile.example/");

    public static UIElement Panel(Window owner, Store store)
    {
        StackPanel panel = new();
        Draw(panel, owner, new ProfileCredentials(store));
        return panel;
    }

    /// <summary>
    /// Rebuilds the panel from the stored connection after every action, so it always shows what
    /// is saved; an expired profile shows as not linked.
    /// </summary>
    private static void Draw(StackPanel panel, Window owner, ProfileCredentials credentials)
    {
        panel.Children.Clear();
        panel.IsEnabled = true;
        ProfileConnection? connection = credentials.Load();
        if (connection is null || !connection.Profile.IsValid)
        {
            panel.Children.Add(Ui.Label("Link a website profile", 18));
            panel.Children.Add(Ui.Caption("Not linked. Linking shows your website display name here; your local nickname, images and statistics stay on this computer."));
            panel.Children.Add(Ui.Button("Link profile", () =>
            {
                new ProfileLinkWindow(owner, credentials).ShowDialog();
                Draw(panel, owner, credentials);
            }));
            return;
        }
        panel.Children.Add(Ui.Label("Linked as " + connection.Profile.DisplayName, 18));
        panel.Children.Add(Ui.Caption("The connection expires on " + connection.Profile.ExpiresAt.ToLocalTime().ToString("dd/MM/yyyy") + "."));
        panel.Children.Add(Ui.Button("Refresh", () => Run(panel, owner, credentials, async client =>
        {
            try
            {
                WebsiteProfile profile = await client.Refresh(connection.Verifier, CancellationToken.None);
                credentials.Save(new ProfileConnection { Verifier = connection.Verifier, Profile = profile });
            }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith("This connection is no longer active", StringComparison.Ordinal) || ex.Message.StartsWith("This connection has expired or was revoked", StringComparison.Ordinal))
            {
                credentials.Forget();
                throw;
            }
        })));
        panel.Children.Add(Ui.Button("Disconnect", () => Run(panel, owner, credentials, async client =>
        {
            await client.Disconnect(connection.Verifier, CancellationToken.None);
            credentials.Forget();
        })));
    }

    /// <summary>
    /// Async void, so Ui.Button cannot catch its failures: they are reported here. The panel is
    /// disabled while the request runs so a second click cannot overlap it.
    /// </summary>
    private static async void Run(StackPanel panel, Window owner, ProfileCredentials credentials, Func<ProfileLinkClient, Task> work)
    {
        panel.IsEnabled = false;
        try
        {
            using ProfileLinkClient client = new(Origin);
            await work(client);
        }
        catch (Exception ex) { Ui.Error(ex); }
        Draw(panel, owner, credentials);
    }
}
