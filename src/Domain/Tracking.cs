using System.IO;
using System.Text.Json.Serialization;

namespace Deadeye.Domain;

/// <summary>
/// Hours is NaN when the game clock was unknown at that sample. Jump marks a teleport into this
/// point from the previous one.
/// </summary>
public readonly record struct TrackPoint(float Seconds,float X,float Y,float Z,float Hours,bool Jump)
{
    public Vec2 Map=>new(X,Z);
}

/// <summary>
/// Where you walked. Samples in, map surface and measurements out. One track per
/// profile/reserve and session, kept on disk.
/// </summary>
public sealed class PathTrack
{
    public required string Profile { get; init; }
    public required int Reserve { get; init; }
    public required DateTime StartedUtc { get; init; }
    public List<TrackPoint> Points { get; init; }=[];
    /// <summary>Set by TrackStore.Save; null until the track has been saved.</summary>
    public string? File { get; set; }

    /// <summary>
    /// Seconds count from the first sample, which is always at 0, so the last point's time is the
    /// whole duration.
    /// </summary>
    public TimeSpan Duration => Points.Count==0 ? TimeSpan.Zero : TimeSpan.FromSeconds(Points[^1].Seconds);
    public int Jumps => Points.Count(p=>p.Jump);

    /// <summary>Walked distance in metres across the XZ plane, jumps excluded.</summary>
    public double Distance
    {
        get
        {
            double d=0;
            for (int i=1;i<Points.Count;i++)
                if (!Points[i].Jump) d+=Math.Sqrt(Sq(Points[i].X-Points[i-1].X)+Sq(Points[i].Z-Points[i-1].Z));
            return d;
        }
    }

    public string Summary=>Units.Distance(Distance)+" · "+Clock.Duration(Duration.TotalHours)
        +(Jumps>0?$" · {Jumps} teleport{(Jumps==1?"":"s")}":"");

    /// <summary>Point at a time fraction 0..1 of the duration.</summary>
    public TrackPoint? At(double t)
    {
        if (Points.Count==0) return null;
        double target=Math.Clamp(t,0,1)*Points[^1].Seconds;
        int i=Points.FindIndex(p=>p.Seconds>=target);
        // i is 0 when the target is at or before the first sample. Max guards the -1 FindIndex
        // returns when nothing matches.
        if (i<=0) return Points[Math.Max(0,i)];
        var a=Points[i-1]; var b=Points[i];
        // Across a jump the position is not interpolated. A near-zero time gap would divide by
        // almost nothing.
        if (b.Jump || b.Seconds-a.Seconds<1e-3) return b;
        double k=(target-a.Seconds)/(b.Seconds-a.Seconds);
        // Hours are blended only when both are known and at most an hour apart. Going 23.9 to 0.1
        // across midnight would otherwise run backwards through the day.
        float h=float.IsNaN(a.Hours)||float.IsNaN(b.Hours)||Math.Abs(b.Hours-a.Hours)>1f
            ? b.Hours : Lerp(a.Hours,b.Hours,k);
        // An interpolated point never counts as a jump.
        return new TrackPoint((float)target,Lerp(a.X,b.X,k),Lerp(a.Y,b.Y,k),Lerp(a.Z,b.Z,k),h,false);
    }

    /// <summary>Walking speed at a sample in m/s, or 0 at a jump.</summary>
    public double SpeedAt(int i)
    {
        if (i<=0||i>=Points.Count||Points[i].Jump) return 0;
        var a=Points[i-1]; var b=Points[i];
        float dt=b.Seconds-a.Seconds;
        // Gaps under 50 ms give 0 so that sample jitter doesn't show as huge speeds.
        return dt<0.05?0:Math.Sqrt(Sq(b.X-a.X)+Sq(b.Z-a.Z))/dt;
    }

    private static float Lerp(float a,float b,double k)=>(float)(a+(b-a)*k);
    private static double Sq(double v)=>v*v;
}

/// <summary>
/// Samples the player and turns them into a PathTrack. A stationary player is thinned out
/// instead of recorded: a point every two metres moved, at least every fifteen seconds, and
/// an immediate one after a marked jump.
/// </summary>
public sealed class PathRecorder
{
    public const double MinStep=2;       // metres
    public const double MaxQuiet=15;     // seconds
    public const double JumpMeters=80;

    private readonly string _profile;
    private readonly int _reserve;
    private DateTime _lastUtc;
    private bool _jumpNext;

    public PathRecorder(string profile,int reserve){_profile=profile;_reserve=reserve;}

    public PathTrack? Current{get;private set;}
    public bool Dirty{get;private set;}

    /// <summary>The next sample starts a new segment.</summary>
    public void MarkJump()=>_jumpNext=true;

    /// <summary>Records a sample. World units are metres; hours may be null.</summary>
    public bool Add(Interop.Vec3 at,double? hours,DateTime utc)
    {
        Current??=new PathTrack{Profile=_profile,Reserve=_reserve,StartedUtc=utc};
        var p=Current.Points;
        // The first call sets StartedUtc to its own time, so that sample sits at 0 seconds.
        float t=(float)(utc-Current.StartedUtc).TotalSeconds;
        float h=hours is double hv ? (float)hv : float.NaN;

        if (p.Count>0)
        {
            var last=p[^1];
            double moved=Math.Sqrt((at.X-last.X)*(at.X-last.X)+(at.Z-last.Z)*(at.Z-last.Z));
            // A sample is dropped only if all three hold: it moved under 2 m, it came under 15 s
            // after the last kept sample, and no jump is pending.
            if (moved<MinStep && (utc-_lastUtc).TotalSeconds<MaxQuiet && !_jumpNext) return false;
            // More than 80 m in under 3 s is treated as a teleport even without MarkJump.
            bool jump=_jumpNext || (moved>JumpMeters && t-last.Seconds<3);
            p.Add(new TrackPoint(t,(float)at.X,(float)at.Y,(float)at.Z,h,jump));
        }
        else p.Add(new TrackPoint(t,(float)at.X,(float)at.Y,(float)at.Z,h,false));
        _jumpNext=false;
        // The quiet timer runs from the last kept sample, not from the last call.
        _lastUtc=utc;
        Dirty=true;
        return true;
    }

    /// <summary>Saves what there is if it changed and holds at least five points.</summary>
    public void Save()
    {
        // Tracks under five points are not written. Dirty stays set, so a later Save tries again.
        if (Current is not {Points.Count:>=5} || !Dirty) return;
        try
        {
            TrackStore.Save(Current);
            Dirty=false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Core.Log.Warn("Path not saved: "+e.Message);
        }
    }
}

/// <summary>
/// PathTracks on disk, one folder per profile and reserve under the app's tracks folder,
/// written as Deflate-compressed binary.
/// </summary>
public static class TrackStore
{
    public const int MaxKept=60;
    private static ReadOnlySpan<byte> Magic=>"DTRK"u8;

    public static string Folder(string profile,int reserve)=>
        Path.Combine(Core.AppPaths.Root,"tracks",Clean(profile),$"reserve-{reserve}");

    /// <summary>
    /// Invalid file-name characters become underscores, so "a:b" and "a?b" share a folder.
    /// </summary>
    private static string Clean(string s)=>new(s.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray());

    public static void Save(PathTrack t)
    {
        string dir=Folder(t.Profile,t.Reserve);
        Directory.CreateDirectory(dir);
        // Once saved, a track keeps its first path. Later saves overwrite that file, and its name
        // sorts by start time.
        string path=t.File ?? Path.Combine(dir,$"{t.StartedUtc:yyyyMMdd-HHmmss}.trk");
        // The data is written to a temp file and then moved over the target. An interrupted write
        // leaves the previous file intact.
        string tmp=path+".tmp";
        using (var f=File.Create(tmp))
        {
            // The magic bytes are stored uncompressed, ahead of the Deflate stream.
            f.Write(Magic);
            using var z=new System.IO.Compression.DeflateStream(f,System.IO.Compression.CompressionLevel.Optimal);
            // Disposal runs writer, then Deflate, then file. The block must close before the move
            // so the data is flushed and the file is released.
            using var w=new BinaryWriter(z,System.Text.Encoding.UTF8);
            w.Write(1); // format version
            w.Write(t.StartedUtc.Ticks);
            w.Write(t.Profile);
            w.Write(t.Reserve);
            w.Write(t.Points.Count);
            foreach (var p in t.Points)
            {
                // Each point is stored as five 4-byte floats and a one-byte bool, in this order.
                w.Write(p.Seconds); w.Write(p.X); w.Write(p.Y); w.Write(p.Z);
                w.Write(p.Hours); w.Write(p.Jump);
            }
        }
        File.Move(tmp,path,true);
        t.File=path;
        // Pruning runs after every save.
        Prune(dir);
    }

    /// <summary>Newest first.</summary>
    public static List<string> List(string profile,int reserve)
    {
        string dir=Folder(profile,reserve);
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir,"*.trk").OrderByDescending(f=>f,StringComparer.Ordinal).ToList() : [];
    }

    /// <summary>A track as Save wrote it; null when the file is missing or isn't one.</summary>
    public static PathTrack? Load(string path)
    {
        try
        {
            using var f=File.OpenRead(path);
            var magic=new byte[4];
            if (f.Read(magic)<4 || !Magic.SequenceEqual(magic)) return null;
            using var z=new System.IO.Compression.DeflateStream(f,System.IO.Compression.CompressionMode.Decompress);
            using var r=new BinaryReader(z,System.Text.Encoding.UTF8);
            if (r.ReadInt32()!=1) return null;
            var t=new PathTrack{StartedUtc=new DateTime(r.ReadInt64(),DateTimeKind.Utc),Profile=r.ReadString(),Reserve=r.ReadInt32(),File=path};
            for (int n=r.ReadInt32();n>0;n--)
                t.Points.Add(new TrackPoint(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadBoolean()));
            return t;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }

    public static bool Delete(string path)
    {
        try
        {
            // A file that doesn't exist does not throw here, so this still returns true.
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Keeps the newest <see cref="MaxKept"/> per profile and reserve; the rest go quietly.</summary>
    private static void Prune(string dir)
    {
        foreach (var f in Directory.GetFiles(dir,"*.trk").OrderByDescending(f=>f,StringComparer.Ordinal).Skip(MaxKept))
            try { File.Delete(f); } catch (IOException) { }
    }
}
