using System.Runtime.CompilerServices;

// The stores share one app-data folder, so the test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Deadeye.Tests;

internal static class TestSetup
{
    /// <summary>Points the app-data folder (AppPaths.Root) at a fresh temp folder, so no test touches the user's own files.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("deadeye-tests").FullName);
}
