/*
 * Checks two shared helpers. JsonFile.Load falls back to a factory value and gives a warning only
 * when the file exists but cannot be parsed. RelayCommand guards Execute with its predicate and
 * raises CanExecuteChanged only when Refresh is called.
 */
using Deadeye.Core;

namespace Deadeye.Tests;

public class CoreTests
{
    private sealed record Sample(string Name, int Count);

    [Fact]
    public void JsonFile_falls_back_warning_only_for_a_broken_file_and_round_trips()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The "sub" folder does not exist yet, so Save has to create the missing folders, and a
        // missing file gives the fallback with no warning.
        var path = Path.Combine(dir, "sub", "a.json");

        var missing = JsonFile.Load(path, () => new Sample("fallback", 0));
        Assert.Equal("fallback", missing.Value.Name);
        Assert.Null(missing.Warning);

        JsonFile.Save(path, new Sample("kept", 3));
        var read = JsonFile.Load(path, () => new Sample("fallback", 0));
        Assert.Equal(new Sample("kept", 3), read.Value);
        Assert.Null(read.Warning);

        File.WriteAllText(path, "{ not json");
        var broken = JsonFile.Load(path, () => new Sample("fallback", 0));
        Assert.Equal("fallback", broken.Value.Name);
        Assert.NotNull(broken.Warning);
    }

    [Fact]
    public void RelayCommand_honours_can_execute_and_Refresh_raises_CanExecuteChanged()
    {
        var allowed = false;
        var runs = 0;
        var raised = 0;
        var command = new RelayCommand(() => runs++, () => allowed);
        command.CanExecuteChanged += (_, _) => raised++;

        // While the predicate is false, Execute does nothing. Refresh is the only thing that
        // raises CanExecuteChanged, so raised ends at exactly 1.
        command.Execute(null);
        Assert.False(command.CanExecute(null));
        Assert.Equal(0, runs);

        allowed = true;
        command.Refresh();
        command.Execute(null);
        Assert.Equal(1, raised);
        Assert.Equal(1, runs);
    }
}
