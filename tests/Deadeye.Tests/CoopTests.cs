/*
 * Checks the co-op preset store and its page against a real JSON file, reloading a second store
 * from the same path to see what actually reached disk. The tests cover save, reopen, copying the
 * brief, delete, validation that stops a write, and a corrupt file shown as a page warning.
 */
using Deadeye.Domain;
using Deadeye.ViewModels;

namespace Deadeye.Tests;

public class CoopTests
{
    /// <summary>
    /// Only a new, empty temp folder is created here, not the file, so no test shares a presets
    /// file or starts from an old one.
    /// </summary>
    private static string TempFile() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "coop-presets.json");

    private static CoopPresetStore Loaded(string path)
    {
        var store = new CoopPresetStore(path);
        store.Load();
        return store;
    }

    [Fact]
    public void Coop_page_saves_reopens_copies_the_brief_and_deletes()
    {
        var path = TempFile();
        // Only the name is set and the reserve comes from the constructor, so the two species
        // checked below are filled in by the view model itself.
        var vm = new CoopViewModel(Loaded(path), _ => { }, "Yukon Valley") { Name = "Elk evening" };
        vm.SaveCommand.Execute(null);
        Assert.False(vm.StatusIsError);

        var again = Loaded(path);
        var saved = Assert.Single(again.Items);
        Assert.Equal(("Elk evening", "Yukon Valley"), (saved.Name, saved.Reserve));
        Assert.Equal(["Whitetail Deer", "Roosevelt Elk"], saved.Species);

        string? copied = null;
        var reopened = new CoopViewModel(again, s => copied = s);
        reopened.OpenCommand.Execute(reopened.Saved[0]);
        reopened.CopyBriefCommand.Execute(null);
        Assert.Contains("Reserve: Yukon Valley", copied);
        Assert.True(reopened.IsEditingSaved);

        reopened.DeleteCommand.Execute(reopened.Saved[0]);
        Assert.Empty(Loaded(path).Items);
        Assert.False(reopened.HasSaved);
    }

    [Fact]
    public void Validate_refuses_an_empty_name_and_an_unknown_reserve_and_nothing_is_stored()
    {
        var preset = new CoopPreset { Name = " ", Species = ["Moose"] };
        Assert.Equal(["Give the preset a name."], preset.Validate());
        preset.Name = "Moose run";
        preset.Reserve = "layton lake district";
        Assert.Equal(["Pick a reserve."], preset.Validate());

        var path = TempFile();
        var store = Loaded(path);
        // Upsert throws on a preset that fails validation before it changes Items or writes
        // anything, so the file is never created.
        Assert.Throws<ArgumentException>(() => store.Upsert(preset));
        Assert.Empty(store.Items);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void A_broken_presets_file_loads_empty_and_the_page_shows_the_warning()
    {
        var path = TempFile();
        File.WriteAllText(path, "{ broken");
        var store = Loaded(path);
        var vm = new CoopViewModel(store, _ => { });

        Assert.Empty(vm.Saved);
        Assert.Equal(store.LoadWarning, vm.Status);
        Assert.True(vm.StatusIsError);
    }
}
