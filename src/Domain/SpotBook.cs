using Deadeye.Core;
using Deadeye.Interop;

namespace Deadeye.Domain;

/// <summary>A named place recorded in a reserve, in the game's own coordinates (X Z map, Y height).</summary>
public sealed record SavedSpot(string Id, string Name, double X, double Y, double Z, DateTime SavedUtc)
{
    public Vec3 Position => new(X, Y, Z);

    /// <summary>The position on the map's X Z plane.</summary>
    public Vec2 Map => new(X, Z);
}

/// <summary>The saved spots on disk, kept per profile and reserve.</summary>
public sealed class SpotBook
{
    /// <summary>Profile/reserve → its spots, kept in the order they were marked.</summary>
    public Dictionary<string, List<SavedSpot>> Reserves { get; set; } = new();

    private static string PathName => Path.Combine(AppPaths.Root, "spots.json");

    public static SpotBook Load() => JsonFile.Load(PathName, () => new SpotBook()).Value;
    public void Save() => JsonFile.Save(PathName, this);

    /// <summary>
    /// Profile "main", reserve 3 gives "main/3".
    /// </summary>
    public static string Key(string profile, int reserve) => $"{profile}/{reserve}";

    /// <summary>
    /// Looking up an unseen key stores an empty list under it, so Rename and Remove on a new
    /// reserve also add its key.
    /// </summary>
    public List<SavedSpot> For(string profile, int reserve) =>
        Reserves.TryGetValue(Key(profile, reserve), out var l) ? l : Reserves[Key(profile, reserve)] = new();

    public SavedSpot Add(string profile, int reserve, Vec3 at, string? name = null)
    {
        var list = For(profile, reserve);
        // The id is the first 10 hex characters of a new GUID. A blank or missing name takes the
        // next free "Spot n".
        var s = new SavedSpot(Guid.NewGuid().ToString("N")[..10], string.IsNullOrWhiteSpace(name) ? NextName(list) : name.Trim(), at.X, at.Y, at.Z, DateTime.UtcNow);
        list.Add(s); return s;
    }

    public bool Rename(string profile, int reserve, string id, string name)
    {
        var list = For(profile, reserve);
        var i = list.FindIndex(s => s.Id == id);
        // An unknown id or a blank name leaves the list as it was and returns false.
        if (i < 0 || string.IsNullOrWhiteSpace(name)) return false;
        list[i] = list[i] with { Name = name.Trim() };
        return true;
    }

    public bool Remove(string profile, int reserve, string id) => For(profile, reserve).RemoveAll(s => s.Id == id) > 0;

    private static string NextName(List<SavedSpot> list)
    {
        // Counting starts at count + 1 and skips names in use. With "Spot 1" and "Spot 3" stored,
        // 3 is taken, so this gives "Spot 4".
        for (int i = list.Count + 1; ; i++) if (list.All(s => s.Name != $"Spot {i}")) return $"Spot {i}";
    }
}
