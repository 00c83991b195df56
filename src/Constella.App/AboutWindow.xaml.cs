/*
 * Shows the About dialog with the running version. When UpdateChecker reports checks as off, it
 * disables the update button and explains why; otherwise it runs an asynchronous check, reports
 * the result in status text and offers to open the download page. It can also open a "legal"
 * folder, found by walking up from the app's base directory, and reopen the welcome tour.
 */
using System.Windows;

namespace Constella.App;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        Constella.Editing.WindowChromeHelper.ApplyDark(this);
        VersionText.Text = "Version " + UpdateChecker.CurrentVersion;
        // No network surface while pre-release: the button explains itself instead of checking.
        if (!UpdateChecker.Enabled)
        {
            UpdateBtn.IsEnabled = false;
            UpdateBtn.ToolTip = "Update checks arrive with the first public release (no network calls until then).";
        }
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        // Disabling the button during the await stops a second click from starting an overlapping
        // check; it is re-enabled whatever the outcome.
        UpdateBtn.IsEnabled = false;
        UpdateStatus.Text = "Checking…";
        var result = await UpdateChecker.CheckAsync();
        UpdateBtn.IsEnabled = true;
        // A null result means the check gave no answer, which differs from a result saying no
        // update exists.
        if (result == null) { UpdateStatus.Text = "Could not reach the update service."; return; }
        if (!result.Value.UpdateAvailable) { UpdateStatus.Text = "You're up to date (" + UpdateChecker.CurrentVersion + ")."; return; }
        UpdateStatus.Text = "Version " + result.Value.Version + " is available.";
        if (MessageBox.Show(this, "Iconstellation " + result.Value.Version + " is available. Open the download page?",
            "Update available", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.Value.Url) { UseShellExecute = true });
    }

    private void OnOpenLegal(object sender, RoutedEventArgs e)
    {
        var dir = FindUp("legal");
        if (dir == null) { UpdateStatus.Text = "Legal folder not found."; return; }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true });
    }

    /// <summary>Re-opens the welcome slideshow from the About panel so the tour is always
    /// replayable.</summary>
    private void OnShowTour(object sender, RoutedEventArgs e)
    {
        Close();
        // The tour gets this dialog's owner, so it is parented the same way the About window was.
        new WelcomeWindow { Owner = Owner }.ShowDialog();
    }

    private static string? FindUp(string name)
    {
        var dir = new System.IO.DirectoryInfo(AppContext.BaseDirectory);
        // Checks the base directory and then each parent until the root, whose Parent is null;
        // from C:\a\b it tries C:\a\b\legal, then C:\a\legal, then C:\legal.
        while (dir != null)
        {
            var p = System.IO.Path.Combine(dir.FullName, name);
            if (System.IO.Directory.Exists(p)) return p;
            dir = dir.Parent;
        }
        return null;
    }
}
