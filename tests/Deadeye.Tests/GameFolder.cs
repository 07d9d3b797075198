using System.Text;
using Deadeye.GameData;

namespace Deadeye.Tests;

/// <summary>Builds a small game folder for the tests: archives_win64 .tab/.arc pairs holding named files, and
/// AAF bundles wrapping a SARC of named files.</summary>
internal static class GameFolder
{
    /// <summary>A new game folder whose one archive holds the files; returns its path.</summary>
    public static string Create(params (string Path, byte[] Data)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("game").FullName;
        Archive(dir, "game0", files);
        return dir;
    }

    /// <summary>archives_win64/{name}.tab ("TAB\0", version 2, 12-byte records from byte 24: lookup3 hash of the
    /// lower-case path, offset, size) and the .arc holding the files one after another.</summary>
    public static void Archive(string gameDir, string name, params (string Path, byte[] Data)[] files)
    {
        var dir = Directory.CreateDirectory(Path.Combine(gameDir, "archives_win64")).FullName;
        using var tab = new BinaryWriter(File.Create(Path.Combine(dir, name + ".tab")));
        using var arc = File.Create(Path.Combine(dir, name + ".arc"));
        tab.Write("TAB\0"u8);
        tab.Write((ushort)2);
        tab.Write(new byte[18]);
        foreach (var (path, data) in files)
        {
            tab.Write(Lookup3.Hash(path.ToLowerInvariant()));
            tab.Write((uint)arc.Position);
            tab.Write((uint)data.Length);
            arc.Write(data);
        }
    }

    /// <summary>An AAF bundle of a SARC holding the files.</summary>
    public static byte[] Bundle(params (string Name, byte[] Data)[] files) => AvalancheBundle.PackAaf(Sarc(files));

    /// <summary>SARC version 2: 16-byte header, then entries {name length, NUL-padded name, data offset, size}
    /// ended by a zero name length, then the data.</summary>
    public static byte[] Sarc(params (string Name, byte[] Data)[] files)
    {
        var names = files.Select(f => Encoding.ASCII.GetBytes(f.Name.PadRight((f.Name.Length + 4) & ~3, '\0'))).ToList();
        int table = names.Sum(n => n.Length + 12) + 4, at = 16 + table;
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write(4);
        w.Write("SARC"u8);
        w.Write(2);
        w.Write(table);
        for (int i = 0; i < files.Length; i++)
        {
            w.Write(names[i].Length);
            w.Write(names[i]);
            w.Write(at);
            w.Write(files[i].Data.Length);
            at += files[i].Data.Length;
        }
        w.Write(0);
        foreach (var f in files) w.Write(f.Data);
        return m.ToArray();
    }
}
