using System.Runtime.CompilerServices;

namespace Constella.Tests;

internal static class TestSetup
{
    /// <summary>Points the app-data folder (AppPaths.Root) at a fresh temporary folder before any test runs.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("iconstellation-tests-").FullName);
}
