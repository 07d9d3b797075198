/*
 * Holds the fixed reserve and species lists, a co-op hunt preset that can validate itself, copy
 * itself and render a clipboard brief, and a store that keeps presets in a JSON file.
 * CoopPresetStore.Load reads the file through JsonFile.Load, falling back to an empty file. Upsert
 * validates the preset, stores a trimmed and time-stamped clone by id, and rewrites the whole
 * file; Delete removes by id and also rewrites it. Save writes exactly what Items holds, so
 * calling Upsert or Delete before Load replaces the file with only the in-memory list.
 */
using Deadeye.Core;

namespace Deadeye.Domain;

/// <summary>The reserves Deadeye knows about.</summary>
public static class Reserves
{
    /// <summary>
    /// Validate checks Reserve against this list by exact, case-sensitive string match, so a preset
    /// naming a reserve spelled differently cannot be saved.
    /// </summary>
    public static readonly IReadOnlyList<string> All=
    [
        "Hirschfelden Hunting Reserve",
        "Layton Lake District",
        "Medved-Taiga National Park",
        "Vurhonga Savanna",
        "Parque Fernando",
        "Yukon Valley",
        "Cuatro Colinas Game Reserve",
        "Silver Ridge Peaks",
        "Te Awaroa National Park",
        "Rancho del Arroyo",
        "Mississippi Acres Preserve",
        "Revontuli Coast",
        "New England Mountains",
        "Emerald Coast",
        "Sundarpatan",
        "Salzwiesen Park",
        "Askiy Ridge",
    ];
}

/// <summary>The species a preset can pick from, kept as a fixed list.</summary>
public static class CoopSpecies
{
    public static readonly IReadOnlyList<string> All=
    [
        "Whitetail Deer", "Blacktail Deer", "Mule Deer", "Roosevelt Elk", "Moose",
        "Black Bear", "Brown Bear", "Grizzly Bear", "Coyote", "Red Fox", "Gray Wolf",
        "Red Deer", "Roe Deer", "Fallow Deer", "Sika Deer", "Wild Boar", "Feral Pig",
        "Reindeer", "Caribou", "Plains Bison", "Pronghorn", "Bighorn Sheep", "Mountain Goat",
        "Chamois", "Wild Turkey", "Mallard", "Canada Goose", "Ring-necked Pheasant",
        "Western Capercaillie", "Eurasian Lynx",
    ];
}

/// <summary>A hunt brief: what the host decided on, packaged so a friend can paste the
/// same setup into their friends-only session.</summary>
public sealed class CoopPreset
{
    /// <summary>
    /// The first 10 hex digits of a hyphen-free GUID; Upsert uses it to find the stored preset to
    /// replace.
    /// </summary>
    public string Id { get; set; }=Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; }="";
    public string Reserve { get; set; }="Layton Lake District";
    public List<string> Species { get; set; }=[];
    public int TimeLimitMinutes { get; set; }=60;
    public WinCondition WinCondition { get; set; }=WinCondition.HighestTrophyScore;
    public bool FriendsOnly { get; set; }=true;
    public int MaxHunters { get; set; }=4;
    public string Notes { get; set; }="";
    public DateTime UpdatedUtc { get; set; }=DateTime.UtcNow;

    /// <summary>
    /// Example: "Layton Lake District · 3 species · 60 min".
    /// </summary>
    public string Summary=>$"{Reserve} · {Species.Count} species · {TimeLimitMinutes} min";
    public override string ToString()=>Name;

    public static string WinConditionLabel(WinCondition w)=>w switch
    { WinCondition.HighestTrophyScore=>"Highest single trophy score",
      WinCondition.FirstDiamond=>"First diamond wins",
      WinCondition.MostHarvests=>"Most clean harvests",
      _=>"Heaviest harvest" };

    /// <summary>Human problems in an edited preset. Empty means saveable; the editor shows these.</summary>
    public IReadOnlyList<string> Validate()
    {
        var p=new List<string>();
        if (string.IsNullOrWhiteSpace(Name)) p.Add("Give the preset a name.");
        else if (Name.Trim().Length>40) p.Add("Keep the name under 40 characters.");
        if (!Reserves.All.Contains(Reserve)) p.Add("Pick a reserve.");
        if (Species.Count==0) p.Add("Pick at least one species.");
        // Both bounds are inclusive: 10 and 360 pass, 9 and 361 fail.
        if (TimeLimitMinutes is <10 or >360) p.Add("Time limit must be between 10 and 360 minutes.");
        if (MaxHunters is <2 or >8) p.Add("Hunters must be between 2 and 8.");
        // Any preset with FriendsOnly false is rejected, which is why ToBrief prints "(friends
        // only)" without checking the flag.
        if (!FriendsOnly) p.Add("Deadeye presets are friends-only.");
        return p;
    }

    /// <summary>
    /// Species is copied into a new list so the stored copy and the caller's editing instance don't
    /// share one list.
    /// </summary>
    public CoopPreset Clone()=>new()
    { Id=Id, Name=Name, Reserve=Reserve, Species=[..Species], TimeLimitMinutes=TimeLimitMinutes,
      WinCondition=WinCondition, FriendsOnly=FriendsOnly, MaxHunters=MaxHunters,
      Notes=Notes, UpdatedUtc=UpdatedUtc };

    /// <summary>Text for the clipboard: the lobby settings plus notes.</summary>
    public string ToBrief()=>
        $"DEADEYE HUNT · {Name}\n"+
        $"Reserve: {Reserve}\n"+
        $"Species: {string.Join(", ",Species)}\n"+
        $"Time limit: {TimeLimitMinutes} min · Hunters: up to {MaxHunters} (friends only)\n"+
        $"Win: {WinConditionLabel(WinCondition)}"+
        (string.IsNullOrWhiteSpace(Notes)?"":"\nNotes: "+Notes.Trim());
}

public sealed class CoopPresetFile
{
    public int SchemaVersion { get; set; }=1;
    public List<CoopPreset> Presets { get; set; }=[];
}

public sealed class CoopPresetStore
{
    private readonly string _path;
    public List<CoopPreset> Items { get; private set; }=[];
    public string? LoadWarning { get; private set; }

    public CoopPresetStore(string? path=null)=>_path=path??AppPaths.CoopPresets;

    public void Load()
    {
        var r=JsonFile.Load<CoopPresetFile>(_path,()=>new CoopPresetFile());
        // Sorted newest first by UpdatedUtc, which matches Upsert inserting new presets at the
        // front.
        Items=[..r.Value.Presets.OrderByDescending(p=>p.UpdatedUtc)];
        LoadWarning=r.Warning;
    }

    public void Save()=>JsonFile.Save(_path,new CoopPresetFile{Presets=Items});

    /// <summary>Saves <paramref name="preset"/>, replacing the one with the same id.</summary>
    public CoopPreset Upsert(CoopPreset preset)
    {
        var problems=preset.Validate();
        // All problems are joined into one message; nothing is changed or written when this
        // throws.
        if (problems.Count>0) throw new ArgumentException(string.Join(" ",problems));
        var copy=preset.Clone();
        copy.Name=copy.Name.Trim();
        // The stamp goes on the copy only, so the caller's instance keeps its old time.
        copy.UpdatedUtc=DateTime.UtcNow;
        int i=Items.FindIndex(p=>p.Id==copy.Id);
        // A replaced preset keeps its list position despite the new time; the newest-first order
        // returns on the next Load.
        if (i>=0) Items[i]=copy; else Items.Insert(0,copy);
        Save();
        return copy;
    }

    public void Delete(string id)
    {
        // An unknown id removes nothing, but the file is still rewritten.
        Items.RemoveAll(p=>p.Id==id);
        Save();
    }
}
