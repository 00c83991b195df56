/*
 * Shows the welcome dialog modally while no flag file exists under the app root, then writes that
 * file so later runs skip it.
 */
using System;
using System.IO;
using System.Windows;
using Constella.Core;
using Constella.Editing;

namespace Constella.App;

/// <summary>Shown once on first run.</summary>
public partial class WelcomeWindow : Window
{
    static string FlagPath => System.IO.Path.Combine(AppPaths.Root, "first-run-done");

    public WelcomeWindow()
    {
        InitializeComponent();
        WindowChromeHelper.ApplyDark(this);
    }

    public static void ShowIfFirstRun(Window owner)
    {
        if (File.Exists(FlagPath)) return;
        new WelcomeWindow { Owner = owner }.ShowDialog();
        // A failed write is swallowed, so the dialog reappears next run.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FlagPath)!); File.WriteAllText(FlagPath, DateTime.Now.ToString("O")); }
        catch { }
    }

    void OnGo(object sender, RoutedEventArgs e) => Close();
}
