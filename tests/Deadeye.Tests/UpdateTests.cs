/*
 * Checks AppUpdates.Install against three prepared packages: a shell script that exits 0, no file
 * at all, and a script that exits 3. The results must tell a started update from a missing package
 * and from a build that ran but failed.
 */
using Chromefern.Update;
using Deadeye.Core;

namespace Deadeye.Tests;

public class UpdateTests
{
    /// <summary>A prepared update whose package is a script ending with <paramref name="exitCode"/>, or no file at all.</summary>
    private static PreparedUpdate Package(int? exitCode)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Deadeye-9.0.0.sh");
        if (exitCode is { } code)
        {
            File.WriteAllText(path, $"#!/bin/sh\nexit {code}\n");
            // Without the owner's execute bit the script could not be started as a program.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // Only the version and path are set; with no exit code the path names a file that does not
        // exist.
        return new(new ReleaseInfo { Version = "9.0.0" }, path);
    }

    [Fact]
    public async Task Install_starts_the_package_and_tells_a_missing_package_from_a_failing_build()
    {
        Assert.Equal(new InstallResult(true), await AppUpdates.Install(Package(0)));

        var missing = await AppUpdates.Install(Package(null));
        Assert.False(missing.Started);
        Assert.False(missing.NewBuildFailed);
        Assert.Contains("Deadeye-9.0.0.sh", missing.Error);

        var failing = await AppUpdates.Install(Package(3));
        Assert.False(failing.Started);
        Assert.True(failing.NewBuildFailed);
        Assert.Contains("exit code 3", failing.Error);
    }
}
