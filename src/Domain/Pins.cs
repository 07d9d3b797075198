using System.IO;
using Deadeye.Core;

namespace Deadeye.Domain;

/// <summary>A saved world position, optionally tied to an animal.</summary>
public sealed class PinRecord
{
    public string Label { get; set; }="";
    /// <summary>Reserve the pin belongs to.</summary>
    public int Reserve { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Animal id, empty for a plain marker point.</summary>
    public string AnimalId { get; set; }="";
    public DateTime CreatedUtc { get; set; }=DateTime.UtcNow;

    /// <summary>
    /// X and Y are the map plane, matching Vec2.
    /// </summary>
    public Vec2 Position=>new(X,Y);
    public override string ToString()=>Label;
}

public sealed class PinFile
{
    public int SchemaVersion { get; set; }=1;
    public List<PinRecord> Pins { get; set; }=[];
}

/// <summary>Pins on disk. One list for every reserve.</summary>
public sealed class PinStore
{
    private readonly string _path;
    public List<PinRecord> Items { get; private set; }=[];

    public PinStore(string? path=null)=>_path=path??Path.Combine(AppPaths.Root,"pins.json");

    /// <summary>
    /// Load replaces Items with a new list. Anything holding the old list stops seeing the store.
    /// </summary>
    public void Load()=>Items=JsonFile.Load<PinFile>(_path,()=>new PinFile()).Value.Pins;
    /// <summary>
    /// Writes every pin for every reserve in one file.
    /// </summary>
    public void Save()=>JsonFile.Save(_path,new PinFile{Pins=Items});
}
