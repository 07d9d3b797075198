/*
 * Keeps named looks that assign a part style to each role, with one dictionary for weapons and one
 * for ATVs. Player-made looks live in a JSON file that is loaded once in the constructor; built-in
 * looks are built in code for every store. Each mutation edits the in-memory file object and then
 * writes it through Save, which logs and drops IO or permission failures, so a change still stands
 * in memory when the write fails. Built-ins never enter the file's preset list, so their favourite
 * state is kept as a list of ids instead.
 */
using System.Text.Json.Serialization;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>A named look: a style per part role, one half for weapons and one for ATVs.</summary>
public sealed class SkinPreset
{
    /// <summary>
    /// The default is the first 10 hex characters of a new GUID in "N" form, which has 32 digits
    /// and no dashes. A look loaded from JSON has its saved Id set in place of the default.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "";
    public Dictionary<string, PartStyle> Weapon { get; set; } = [];
    public Dictionary<string, PartStyle> Atv { get; set; } = [];
    public bool Favorite { get; set; }

    /// <summary>One of the looks Deadeye ships; those can't be renamed or deleted.</summary>
    [JsonIgnore] public bool BuiltIn { get; init; }

    /// <summary>
    /// Derived from the styles on every call, and true when any role in either half has a pattern
    /// that SkinBaker.IsEffect accepts; it is left out of the JSON.
    /// </summary>
    [JsonIgnore] public bool UsesEffects => Weapon.Values.Concat(Atv.Values).Any(s => SkinBaker.IsEffect(s.Pattern));

    /// <summary>A copy of the style for a role, or null when this look leaves the role alone.</summary>
    public PartStyle? StyleFor(bool atv, string role) => (atv ? Atv : Weapon).TryGetValue(role, out var s) ? s.Clone() : null;
}

/// <summary>
/// This is the shape of the JSON file: a schema number, the player's looks with their own Favorite
/// flags, and the ids of favourite built-ins.
/// </summary>
public sealed class SkinPresetFile
{
    /// <summary>
    /// A new file is written with version 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public List<SkinPreset> Presets { get; set; } = [];
    /// <summary>The built-in looks marked as favourites; the player's own keep their flag.</summary>
    public List<string> Favorites { get; set; } = [];
}

/// <summary>The player's own looks (skin-presets.json) and the built-in ones, and the folder of
/// pictures they use as patterns and textures.</summary>
public sealed class SkinPresetStore
{
    private readonly string _path;
    private readonly SkinPresetFile _file;
    /// <summary>
    /// Each store builds its own list, so Favorite flags set on one store never reach another
    /// store.
    /// </summary>
    private readonly List<SkinPreset> _builtIn = BuiltIns();

    /// <summary>
    /// A null path selects skin-presets.json under the app root; any other path is used as given.
    /// </summary>
    public SkinPresetStore(string? path)
    {
        _path = path ?? Path.Combine(AppPaths.Root, "skin-presets.json");
        // The factory supplies an empty SkinPresetFile for the loader to fall back on.
        _file = JsonFile.Load(_path, () => new SkinPresetFile()).Value;
        // The built-ins are rebuilt on every start, so their favourite flags have to be copied
        // back in from the file's id list.
        foreach (var p in _builtIn) p.Favorite = _file.Favorites.Contains(p.Id);
    }

    /// <summary>
    /// Only the path is computed here; nothing in this class creates the folder.
    /// </summary>
    public static string SkinsFolder => Path.Combine(AppPaths.Root, "skins");

    /// <summary>The player's own, newest first, then the built-in looks.</summary>
    public IEnumerable<SkinPreset> All => _file.Presets.Concat(_builtIn);

    /// <summary>
    /// The dictionaries are stored as passed, not copied, so later changes made by the caller show
    /// up in the new look.
    /// </summary>
    public SkinPreset Add(string name, Dictionary<string, PartStyle> weapon, Dictionary<string, PartStyle> atv)
        => Insert(new SkinPreset { Name = name, Weapon = weapon, Atv = atv });

    /// <summary>
    /// Every style is deep-copied through Clone, so editing the copy leaves the source unchanged.
    /// The copy gets a fresh Id, starts with Favorite false, and becomes an editable player look
    /// even when the source is built-in.
    /// </summary>
    public SkinPreset Duplicate(SkinPreset preset) => Insert(new SkinPreset
    {
        Name = preset.Name + " copy",
        Weapon = preset.Weapon.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()),
        Atv = preset.Atv.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()),
    });

    /// <summary>
    /// Only player looks can be renamed, because built-ins are never in _file.Presets. The call
    /// returns false without saving when the id is unknown, the name is blank, or the trimmed name
    /// is already the current name: renaming "Dusk" to "  Dusk " is a no-op.
    /// </summary>
    public bool Rename(string id, string name)
    {
        var p = _file.Presets.FirstOrDefault(x => x.Id == id);
        if (p is null || string.IsNullOrWhiteSpace(name) || p.Name == name.Trim()) return false;
        p.Name = name.Trim();
        Save();
        return true;
    }

    /// <summary>
    /// RemoveAll returns the number of looks removed. A built-in id or an unknown id gives 0, so
    /// the call returns false and nothing is written.
    /// </summary>
    public bool Delete(string id)
    {
        if (_file.Presets.RemoveAll(x => x.Id == id) == 0) return false;
        Save();
        return true;
    }

    /// <summary>
    /// The lookup searches All, so it finds player looks and built-ins alike. A player look keeps
    /// its flag in its own JSON entry. The Favorites list is rebuilt from the built-ins on every
    /// call, so it never holds a player id. The method saves even when the flag was already set.
    /// </summary>
    public void SetFavorite(string id, bool on)
    {
        if (All.FirstOrDefault(x => x.Id == id) is not { } p) return;
        p.Favorite = on;
        _file.Favorites = [.. _builtIn.Where(b => b.Favorite).Select(b => b.Id)];
        Save();
    }

    /// <summary>
    /// A blank name becomes "My look"; any other name is trimmed. Inserting at index 0 keeps the
    /// newest-first order that All reports.
    /// </summary>
    private SkinPreset Insert(SkinPreset preset)
    {
        preset.Name = string.IsNullOrWhiteSpace(preset.Name) ? "My look" : preset.Name.Trim();
        _file.Presets.Insert(0, preset);
        Save();
        return preset;
    }

    /// <summary>
    /// When saving fails, the failure is only logged. The in-memory list keeps the change, and the
    /// next successful Save writes it along with any later changes.
    /// </summary>
    private void Save()
    {
        try { JsonFile.Save(_path, _file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log.Warn("Skins: presets not saved: " + e.Message); }
    }

    /// <summary>
    /// Built-in ids carry the "builtin-" prefix, which sets them apart from the 10-character
    /// generated ids. Weapon roles are furniture, receiver, barrel and accents; ATV roles are
    /// panels, frame and rims. A role that a look does not list gives null from StyleFor, which
    /// leaves that part alone.
    /// </summary>
    private static List<SkinPreset> BuiltIns()
    {
        SkinPreset Look(string id, string name, Dictionary<string, PartStyle> weapon, Dictionary<string, PartStyle> atv)
            => new() { Id = "builtin-" + id, Name = name, Weapon = weapon, Atv = atv, BuiltIn = true };
        return
        [
            Look("blackout", "Blackout",
                new() { ["furniture"] = PartStyle.Of("#1B1C1E", SkinFinish.Matte), ["receiver"] = PartStyle.Of("#1B1C1E", SkinFinish.Matte), ["barrel"] = PartStyle.Of("#1B1C1E", SkinFinish.Matte) },
                new() { ["panels"] = PartStyle.Of("#1B1C1E", SkinFinish.Matte), ["frame"] = PartStyle.Of("#1B1C1E", SkinFinish.Matte), ["rims"] = PartStyle.Of("#1B1C1E", SkinFinish.Matte) }),
            Look("timber", "Timber camo",
                new() { ["furniture"] = PartStyle.Of(null, SkinFinish.Matte, "timber"), ["receiver"] = PartStyle.Of("#3A3D41", SkinFinish.Matte) },
                new() { ["panels"] = PartStyle.Of(null, SkinFinish.Matte, "timber"), ["frame"] = PartStyle.Of("#3A3D41", SkinFinish.Matte) }),
            Look("snowfield", "Snowfield",
                new() { ["furniture"] = PartStyle.Of(null, SkinFinish.Matte, "snowfield"), ["receiver"] = PartStyle.Of("#E6E9EC", SkinFinish.Satin) },
                new() { ["panels"] = PartStyle.Of(null, SkinFinish.Matte, "snowfield"), ["frame"] = PartStyle.Of("#B9BEC4", SkinFinish.Satin) }),
            Look("classic", "Walnut and blued steel",
                new() { ["furniture"] = PartStyle.Of(null, SkinFinish.Walnut), ["receiver"] = PartStyle.Of(null, SkinFinish.Blued), ["barrel"] = PartStyle.Of(null, SkinFinish.Blued) },
                new() { ["panels"] = PartStyle.Of("#5A3218", SkinFinish.Gloss), ["frame"] = PartStyle.Of(null, SkinFinish.Blued), ["rims"] = PartStyle.Of(null, SkinFinish.Blued) }),
            Look("chrome", "Chrome",
                new() { ["receiver"] = PartStyle.Of(null, SkinFinish.Chrome), ["barrel"] = PartStyle.Of(null, SkinFinish.Chrome), ["accents"] = PartStyle.Of(null, SkinFinish.Chrome) },
                new() { ["frame"] = PartStyle.Of(null, SkinFinish.Chrome), ["rims"] = PartStyle.Of(null, SkinFinish.Chrome) }),
            Look("tiger", "Neon tiger",
                new() { ["furniture"] = PartStyle.Of(null, SkinFinish.Original, "tiger"), ["receiver"] = PartStyle.Of("#1B1C1E", SkinFinish.Gloss) },
                new() { ["panels"] = PartStyle.Of(null, SkinFinish.Original, "tiger"), ["frame"] = PartStyle.Of("#1B1C1E", SkinFinish.Gloss) }),
            Look("oilslick", "Oil slick",
                new() { ["receiver"] = PartStyle.Of(null, SkinFinish.Original, "oilslick"), ["barrel"] = PartStyle.Of(null, SkinFinish.Original, "oilslick") },
                new() { ["frame"] = PartStyle.Of(null, SkinFinish.Original, "oilslick"), ["rims"] = PartStyle.Of(null, SkinFinish.Original, "oilslick") }),
        ];
    }
}
