using System.Windows;
using System.IO;
using Constella.Core;

namespace Constella.App;

public partial class App : Application
{
    /// <summary>Where crash logs go. They live only on this computer — never sent anywhere.</summary>
    private static string LogDir => Path.Combine(AppPaths.Root, "logs");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Last-resort restore: `Iconstellation.exe --restore-original` re-applies whatever's
        // saved in the Original snapshot and then exits — no window. This reproduces what the
        // in-app Original button does, so the same tool can be handed to someone to recover.
        if (e.Args.Contains("--restore-original", StringComparer.OrdinalIgnoreCase))
        {
            // 0 means restored, 2 means RestoreOriginal returned false, and 1 means it threw.
            int exitCode;
            try { exitCode = Constella.Core.ArrangeService.RestoreOriginal() ? 0 : 2; }
            catch (Exception ex) { WriteCrashLog(ex); exitCode = 1; }
            // Returning here means restore mode never creates the main window.
            Shutdown(exitCode);
            return;
        }

        new MainWindow().Show();

        // Unhandled exceptions on the UI thread are logged here so we know it happened and can
        // see the message; the user is shown it too.
        DispatcherUnhandledException += (_, args) =>
        {
            var log = WriteCrashLog(args.Exception);
            // A failure here is swallowed so the dialog still appears.
            try { Constella.Core.ArrangeService.EnsureDesktopIconsVisible(); } catch { /* last-ditch */ }
            MessageBox.Show(
                "Iconstellation hit an unexpected error and needs to close.\n\nA crash report was saved to:\n" + log
                + "\n\nYour desktop icons are safe — if a layout looks wrong, reopen Iconstellation and use Undo or Original layout.",
                "Iconstellation", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled stops WPF's default crash, so Shutdown(1) sets the exit code.
            args.Handled = true;
            Shutdown(1);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Objects that aren't Exceptions are skipped; the process still terminates after this
            // handler.
            if (args.ExceptionObject is Exception ex) WriteCrashLog(ex);
        };
    }

    private static string WriteCrashLog(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(LogDir);
            // Names go down to the second, so two crashes in one second share a file and the later
            // overwrites it.
            var path = Path.Combine(LogDir, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(path,
                $"Iconstellation crash report — {DateTime.Now:O}\n" +
                $"Version: {typeof(App).Assembly.GetName().Version}\n" +
                $"OS: {Environment.OSVersion}\n\n" +
                ex.ToString());
            return path;
        }
        catch { return "(could not write log)"; }
    }
}
