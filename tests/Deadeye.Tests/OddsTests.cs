/*
 * Builds a small game folder whose archive holds an RTPC animal-types file written by hand, then
 * checks how that file is parsed and how odds profiles rewrite fur weights and score ranges. It
 * also checks that the installer writes the result to the dropzone and marks it stale or foreign,
 * and removes only its own files. Rtpc and Write lay out the node tree. Fur and Scoring supply the
 * property rows the parser looks for.
 */
using System.Text;
using Deadeye.Core;
using Deadeye.GameData;

namespace Deadeye.Tests;

public class OddsTests
{
    /// <summary>An RTPC node: its properties (string, uint or float values) and children.</summary>
    private sealed record Node((uint Hash, object Value)[] Props, params Node[] Children);

    /// <summary>RTPC v1: "RTPC", version 1, the root's 12-byte header at 8; each node's values, then its 9-byte
    /// property rows, then its children's headers, aligned to 4.</summary>
    private static byte[] Rtpc(Node root)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write("RTPC"u8);
        w.Write(1);
        // These twelve zero bytes reserve room for the root header at offset 8, and Write fills it
        // in later.
        w.Write(new byte[12]);
        Write(w, root, 8);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    private static void Write(BinaryWriter w, Node n, long header)
    {
        var s = w.BaseStream;
        // Each call first moves to the end of the stream, because the previous call left Position
        // at a header it had just written.
        s.Position = s.Length;
        var at = new List<int>();
        foreach (var (_, v) in n.Props)
        {
            Pad(w);
            at.Add((int)s.Position);
            // Strings are written with a terminating zero. Each value starts on a 4-byte boundary,
            // and its offset goes into at for the property row.
            if (v is string t) w.Write(Encoding.UTF8.GetBytes(t + "\0"));
            else if (v is uint u) w.Write(u);
            else w.Write((float)v);
        }
        Pad(w);
        int props = (int)s.Position;
        for (int i = 0; i < n.Props.Length; i++)
        {
            w.Write(n.Props[i].Hash);
            w.Write(at[i]);
            // Each row is a uint hash, an int offset and one type byte, 9 bytes in all.
            w.Write((byte)(n.Props[i].Value switch { string => RtpcType.String, uint => RtpcType.UInt32, _ => RtpcType.Float }));
        }
        Pad(w);
        long table = s.Position;
        w.Write(new byte[12 * n.Children.Length]);
        // The header is written after the node's data, so its properties offset is known: a zero
        // uint, the offset, then the property and child counts, 12 bytes in all.
        s.Position = header;
        w.Write(0u);
        w.Write(props);
        w.Write((ushort)n.Props.Length);
        w.Write((ushort)n.Children.Length);
        // Each child fills its own 12-byte slot in the zeroed table just written, at table + 12 *
        // i.
        for (int i = 0; i < n.Children.Length; i++) Write(w, n.Children[i], table + 12 * i);
    }

    private static void Pad(BinaryWriter w)
    {
        while (w.BaseStream.Length % 4 != 0) w.Write((byte)0);
    }

    /// <summary>
    /// The tests below show sex 0 read as Either and 1 as Male, and rarity 0, 2 and 3 read as
    /// Common, Rare and VeryRare. The key suffix becomes the fur's display name.
    /// </summary>
    private static Node Fur(string key, uint sex, uint rarity, uint weight, uint greatOne = 0) => new([
        (AnimalTypes.PClass, "SAnimalTypeVisualVariation"), (AnimalTypes.PFurKey, "animal_visual_variation_" + key),
        (AnimalTypes.PFurSex, sex), (AnimalTypes.PFurRarity, rarity), (AnimalTypes.PFurWeight, weight), (AnimalTypes.PFurGreatOne, greatOne)]);

    /// <summary>
    /// Here sex 0 means the male score range and 1 the female one.
    /// </summary>
    private static Node Scoring(uint sex, float minWeight, float maxWeight, float minScore, float maxScore) => new([
        (AnimalTypes.PClass, "SAnimalTypeScoringDistributionSettings"), (AnimalTypes.PScoreSex, sex), (AnimalTypes.PScoreGreatOne, 0u),
        (AnimalTypes.PMinWeight, minWeight), (AnimalTypes.PMaxWeight, maxWeight), (AnimalTypes.PMinScore, minScore), (AnimalTypes.PMaxScore, maxScore)]);

    /// <summary>A game folder whose archive holds global_animal_types.bl: one red deer with a common, a rare, a
    /// very rare (males) and a Great One fur, and a male (0) and female (1) score range.</summary>
    private static string Game() => GameFolder.Create((AnimalTypes.BundlePath, GameFolder.Bundle((AnimalTypes.FilePath, Rtpc(new([],
        new Node([(AnimalTypes.PClass, "CAnimalType"), (AnimalTypes.PName, "red_deer"), (AnimalTypes.PLocKey, "animal_red_deer")],
            new Node([], Fur("brown", 0, 0, 1000), Fur("piebald", 0, 2, 10), Fur("melanistic", 1, 3, 2), Fur("great_one_sw", 1, 3, 1, 1)),
            new Node([], Scoring(0, 90, 240, 100, 250), Scoring(1, 60, 120, 50, 100)))))))));

    private static AnimalType Deer(byte[] blo) => Assert.Single(AnimalTypes.Parse(blo).Species);

    [Fact]
    public void AnimalTypes_Load_reads_the_species_furs_and_score_ranges_from_the_archives()
    {
        var deer = Assert.Single(AnimalTypes.Load(GameArchives.Open(Game())).Species);
        Assert.Equal("Red Deer", deer.DisplayName);
        // Fur names are built from the key suffix, for example "great_one_sw" becomes "Great One
        // SW", and the furs stay in file order.
        Assert.Equal([("Brown", FurSex.Either, FurRarity.Common, 1000u, false), ("Piebald", FurSex.Either, FurRarity.Rare, 10u, false),
                ("Melanistic", FurSex.Male, FurRarity.VeryRare, 2u, false), ("Great One SW", FurSex.Male, FurRarity.VeryRare, 1u, true)],
            deer.Furs.Select(f => (f.Name, f.Sex, f.Rarity, f.Weight, f.GreatOne)));
        Assert.Equal((100f, 250f), (deer.Range(FurSex.Male)!.MinScore, deer.Range(FurSex.Male)!.MaxScore));
        Assert.Equal(50f, deer.Range(FurSex.Female)!.MinScore);

        // The page reports a game whose archives lack the file.
        Assert.Throws<InvalidOperationException>(() => AnimalTypes.Load(GameArchives.Open(GameFolder.Create(("other.bin", [1])))));
    }

    [Fact]
    public void A_rare_boost_multiplies_the_rare_furs_weights_and_lists_each_change()
    {
        var types = AnimalTypes.Load(GameArchives.Open(Game()));
        var (data, changes) = OddsBuilder.Build(types, OddsProfile.Presets.Single(p => p.Name == "Rare boost"));

        // The Rare boost preset raises piebald from 10 to 100 and melanistic from 2 to 50. It
        // leaves the common fur and the Great One unchanged, and only those two changes are
        // listed.
        Assert.Equal([1000u, 100u, 50u, 1u], Deer(data).Furs.Select(f => f.Weight));
        Assert.Equal([("Piebald (Either) weight", 10.0, 100.0), ("Melanistic (Male) weight", 2.0, 50.0)],
            changes.Select(c => (c.What, c.Before, c.After)));
        // Build returns new bytes, and types.Data still holds the original weights.
        Assert.Equal(1000u, Deer(types.Data).Furs[0].Weight);
    }

    [Fact]
    public void Equal_odds_spare_Great_Ones_no_sex_is_left_unrollable_and_the_trophy_floor_raises_male_minimums()
    {
        var deer = Deer(AnimalTypes.Load(GameArchives.Open(Game())).Data);
        // With equal odds the three ordinary furs each get 337 and the Great One keeps 1. With
        // every multiplier at zero the weights stay as they were, so no fur drops out.
        Assert.Equal([337u, 337u, 337u, 1u], OddsBuilder.Weights(deer, new OddsProfile { EqualOdds = true }).Values);
        Assert.Equal([1000u, 10u, 2u, 1u], OddsBuilder.Weights(deer, new OddsProfile { Common = 0, Rare = 0, VeryRare = 0 }).Values);
        var greatOne = new OddsProfile { Furs = { ["red_deer"] = new() { ["animal_visual_variation_great_one_sw"] = 5 } } };
        Assert.Equal(5u, OddsBuilder.Weights(deer, greatOne)[deer.Furs[3]]);

        var types = AnimalTypes.Load(GameArchives.Open(Game()));
        var floored = Deer(OddsBuilder.Build(types, new OddsProfile { TrophyFloor = 0.5 }).Data);
        // A floor of 0.5 puts the male minimums halfway up their ranges: score 175 between 100 and
        // 250, and weight 165 between 90 and 240. The female range is not changed.
        Assert.Equal((175f, 165f), (floored.Range(FurSex.Male)!.MinScore, floored.Range(FurSex.Male)!.MinWeight));
        Assert.Equal((50f, 60f), (floored.Range(FurSex.Female)!.MinScore, floored.Range(FurSex.Female)!.MinWeight));
    }

    private static (byte[] Data, byte[] Bundle, AnimalTypes Types, int Changes) Boosted(string game)
    {
        var types = AnimalTypes.Load(GameArchives.Open(game));
        var (data, changes) = OddsBuilder.Build(types, OddsProfile.Presets[1]);
        // Presets[1] is Rare boost, as the installer's recorded ProfileName confirms. BuildBundle
        // wraps the changed data in a bundle.
        return (data, types.BuildBundle(data)!, types, changes.Count);
    }

    [Fact]
    public void The_installer_writes_the_dropzone_goes_stale_on_a_game_update_and_removes_its_files()
    {
        var game = Game();
        var version = Path.Combine(game, "versions.0.txt");
        File.WriteAllText(version, "{\n  1.0.5 \n}\n");
        var (data, bundle, types, changes) = Boosted(game);
        var installer = new OddsInstaller(game);

        installer.Install(data, bundle, types.Data, OddsProfile.Presets[1], changes);
        Assert.Equal(OddsInstallState.Installed, installer.State());
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(game, "dropzone", "global", "global_animal_types.blo")));
        // The bundle at BundlePath is unpacked from AAF to SARC, and the entry at FilePath must
        // hold exactly the same bytes as the dropzone file.
        var sarc = AvalancheBundle.UnpackAaf(File.ReadAllBytes(installer.BundlePath));
        Assert.Equal(data, AvalancheBundle.Extract(sarc, AvalancheBundle.ListSarc(sarc).Single(f => f.Name == AnimalTypes.FilePath)));
        Assert.Equal(("Rare boost", 2), (installer.Current!.ProfileName, installer.Current.Changes));

        File.WriteAllText(version, "1.0.6");
        // Changing the version text makes the install stale.
        Assert.Equal(OddsInstallState.Stale, installer.State());

        Assert.True(installer.Remove());
        Assert.False(Directory.Exists(Path.Combine(game, "dropzone", "global")));
        Assert.Equal(OddsInstallState.NotInstalled, installer.State());
        // Remove deletes the dropzone folder and the install record under AppPaths.Root.
        Assert.False(File.Exists(Path.Combine(AppPaths.Root, "odds-install.json")));
    }

    [Fact]
    public void A_file_another_mod_wrote_is_foreign_left_alone_and_replaced_only_when_asked()
    {
        var game = Game();
        var (data, bundle, types, changes) = Boosted(game);
        var installer = new OddsInstaller(game);
        installer.Install(data, bundle, types.Data, OddsProfile.Presets[1], changes);
        File.WriteAllBytes(installer.TargetPath, [1, 2, 3]);

        Assert.Equal(OddsInstallState.Foreign, installer.State());
        // While the file is foreign, Install throws and Remove returns false, so the other bytes
        // stay in place.
        Assert.Throws<InvalidOperationException>(() => installer.Install(data, bundle, types.Data, OddsProfile.Presets[1], changes));
        Assert.False(installer.Remove());
        Assert.Equal([1, 2, 3], File.ReadAllBytes(installer.TargetPath));

        // Only with replaceForeign set will it overwrite the foreign file. The Remove after it
        // cleans up for later tests.
        installer.Install(data, bundle, types.Data, OddsProfile.Presets[1], changes, replaceForeign: true);
        Assert.Equal(OddsInstallState.Installed, installer.State());
        installer.Remove();
    }
}
