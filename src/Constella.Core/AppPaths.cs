namespace Constella.Core;

/// <summary>
/// Single source of truth for where the app keeps its data. The folder was
/// renamed when Constella became Iconstellation; anyone who installed a build
/// while it was still called Constella still has a populated
/// %AppData%\Constella. Branding changes; data and settings do not.
///
/// Resolution is resolved ONCE, at first use, and then fixed for the life of
/// the process.
/// </summary>
public static class AppPaths
{
    private static readonly System.Lazy<string> _root = new(Resolve);

    public static string Root => _root.Value;

    private static string Resolve()
    {
        string roaming = System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.ApplicationData);
        string current = System.IO.Path.Combine(roaming, "Iconstellation");
        string legacy  = System.IO.Path.Combine(roaming, "Constella");
        // If both folders exist, the current one wins and the legacy folder is left alone.
        if (System.IO.Directory.Exists(current)) return current;
        // Nothing to migrate; this path is returned even if it does not exist yet.
        if (!System.IO.Directory.Exists(legacy)) return current;
        try
        {
            // After the move, later runs take the first check.
            System.IO.Directory.Move(legacy, current);
            return current;
        }
        catch
        {
            // The folder could not be moved; keep reading from where the
            // data actually is.
            return legacy;
        }
    }
}
