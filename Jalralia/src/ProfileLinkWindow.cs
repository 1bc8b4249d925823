/*
 * Shows a dialog that links the local app to a website profile through browser approval. The
 * constructor builds the UI around one challenge per window: its Code is shown for the user to
 * match, and its VerificationUri is opened or copied. When the window loads, BeginLink opens the
 * browser and asks the link client to claim the challenge's Verifier every three seconds, for up
 * to ten minutes. A claimed profile is saved through the supplied credentials and ends the dialog
 * with a true result. The shared cancellation source and the closed flag let closing the window
 * stop the polling and block late status updates.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalralia;

public sealed class ProfileLinkWindow : Window
{
    /// <summary>
    /// Cancelled by the Cancel button and again when the window closes; BeginLink's ten-minute
    /// timeout source is linked to it, so either route stops the polling.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly ProfileCredentials credentials;
    private readonly Jalralia.Core.ProfileLinkChallenge challenge =
        Jalralia.Core.ProfileLinkChallenge.Create(WebsiteLinkUi.Origin);
    private readonly TextBlock status = Ui.Caption("Waiting for browser approval…");
    /// <summary>
    /// Set once the window has closed, so BeginLink neither saves a late result nor writes to the
    /// status text afterwards.
    /// </summary>
    private bool closed;

    public ProfileLinkWindow(Window owner, ProfileCredentials credentials)
    {
        this.credentials = credentials;
        Owner = owner;
        Title = "Link Jalralia profile";
        Width = 610;
        Height = 490;
        MinHeight = 420;
        MinWidth = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Ui.Theme(this);
        StackPanel panel = new() { Margin = new(25) };
        panel.Children.Add(Ui.Label("Approve the matching code", 23));
        panel.Children.Add(Ui.Caption("Sign in through the browser, confirm the code below matches "
            + "and approve the connection. Your local nickname, images and statistics are not uploaded."));
        TextBlock code = Ui.Label(challenge.Code, 38);
        code.HorizontalAlignment = HorizontalAlignment.Center;
        code.Margin = new(10, 20, 10, 20);
        panel.Children.Add(code);
        panel.Children.Add(Ui.Button("Open approval page in browser", OpenBrowser));
        panel.Children.Add(Ui.Button("Copy approval page address",
            () => Clipboard.SetText(challenge.VerificationUri.ToString())));
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new(5, 15, 5, 10);
        panel.Children.Add(status);
        panel.Children.Add(Ui.Button("Cancel linking", () => { cancellation.Cancel(); Close(); }));
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Closing by any route, including the title bar, stops polling just as the Cancel button
        // does.
        Closed += (_, _) => { closed = true; cancellation.Cancel(); };
        Loaded += (_, _) => BeginLink();
    }

    private void OpenBrowser()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            challenge.VerificationUri.ToString()) { UseShellExecute = true }); }
        catch { status.Text = "The browser could not open. Copy the approval page address and open it in your browser."; }
    }

    private async void BeginLink()
    {
        OpenBrowser();
        using Jalralia.Core.ProfileLinkClient client = new(WebsiteLinkUi.Origin);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
            while (true)
            {
                Jalralia.Core.WebsiteProfile? profile = await client.Claim(
                    challenge.Verifier, timeout.Token);
                if (profile != null)
                {
                    if (closed) return;
                    try
                    {
                        credentials.Save(new ProfileConnection
                        {
                            Verifier = challenge.Verifier,
                            Profile = profile
                        });
                    }
                    catch
                    {
                        try { await client.Disconnect(challenge.Verifier, CancellationToken.None); }
                        catch { }
                        throw new InvalidOperationException(
                            "Windows could not save the encrypted connection. Please retry; your local profile is unchanged.");
                    }
                    // Setting DialogResult closes a window shown with ShowDialog and reports
                    // success to its caller.
                    DialogResult = true;
                    return;
                }
                // Cancelling the token interrupts this delay with an OperationCanceledException,
                // which the first catch turns into the timeout message unless the window has
                // closed.
                await Task.Delay(TimeSpan.FromSeconds(3), timeout.Token);
            }
        }
        catch (OperationCanceledException) { if (!closed) status.Text = "Linking timed out. Close this window and start again for a fresh code."; }
        catch (Exception ex) { if (!closed) status.Text = "Linking did not complete. " + ex.Message + " Close this window to retry."; }
    }
}
