using System.Runtime.CompilerServices;

namespace Deadeye.Tests;

internal static class TestSetup
{
    /// <summary>Points the app-data folder (AppPaths.Root) at a fresh temp folder, so no test touches the user's own files.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("deadeye-tests").FullName);
}
