using System.Runtime.CompilerServices;
using Constella.Core;

namespace Constella.Tests;

internal static class TestSetup
{
    /// <summary>Points the app-data folder (AppPaths.Root) at a fresh temporary folder before any test runs, with
    /// the data folder of a build from before the rename in it.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        // A module initializer runs before any test, so AppPaths sees this folder the first time
        // it is read.
        string config = Directory.CreateTempSubdirectory("iconstellation-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Directory.CreateDirectory(Path.Combine(config, "Constella"));
        // A file in the old folder shows that the move keeps its contents.
        File.WriteAllText(Path.Combine(config, "Constella", "legacy.txt"), "kept");
    }
}

public class AppPathsTests
{
    [Fact]
    public void Root_moves_the_old_Constella_folder_to_Iconstellation()
    {
        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!;
        // AppPaths.Root is read first; the asserts after it expect the old folder moved and gone
        // by then.
        Assert.Equal(Path.Combine(config, "Iconstellation"), AppPaths.Root);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(AppPaths.Root, "legacy.txt")));
        Assert.False(Directory.Exists(Path.Combine(config, "Constella")));
    }
}
