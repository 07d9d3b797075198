/*
 * Covers the skin pipeline: installing a recoloured weapon bundle and removing it, BC1 round
 * trips, baking styles into diffuse and material maps, the preset store's persistence, and hex
 * colour parsing. The install test reads the written bundle back through unpack, list, extract and
 * decode to check the texels.
 */
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.ViewModels;

namespace Deadeye.Tests;

public class SkinsTests
{
    [Fact]
    public void Apply_writes_the_rebuilt_bundle_to_the_dropzone_and_RemoveAll_takes_it_away()
    {
        var game = GameFolder.OneWeapon();
        var catalog = SkinCatalog.Load(game);
        var rifle = Assert.Single(catalog.Items);
        Assert.Equal(("Test Rifle", "Rifles"), (rifle.Name, rifle.Category));
        var installer = new SkinInstaller(catalog, manifestPath: Path.Combine(game, "applied.json"));
        var recipe = new SkinRecipe { Parts = { ["stock"] = PartStyle.Of("#C8743A", SkinFinish.Matte) } };

        var result = installer.Apply(new Dictionary<SkinItem, SkinRecipe> { [rifle] = recipe });

        Assert.True(result.Ok, string.Join(" ", result.Problems));
        var written = Path.Combine(installer.Dropzone, GameFolder.WeaponBundle);
        var sarc = AvalancheBundle.UnpackAaf(File.ReadAllBytes(written));
        var dif = AvalancheBundle.ListSarc(sarc).Single(f => f.Name == GameFolder.WeaponDif);
        var pixels = AvalancheTexture.Decode(AvalancheBundle.Extract(sarc, dif)).Bgra;
        // Bytes are BGRA, so index 2 is red and 0 is blue; #C8743A gives red 200 against blue 58,
        // well over the 60 required.
        Assert.True(pixels[2] > pixels[0] + 60, "the stock's texels turned orange");   // the first texel is under the stock
        var manifest = installer.Load();
        Assert.Equal(recipe, manifest.Applied[GameFolder.WeaponKey].Recipe);
        Assert.Equal([GameFolder.WeaponBundle], manifest.Files.Keys);

        // A file the game holds open is noted and stays on the manifest as ours.
        using (File.Open(written, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False(installer.Apply(new Dictionary<SkinItem, SkinRecipe> { [rifle] = new SkinRecipe { Parts = { ["stock"] = PartStyle.Of("#3A74C8", SkinFinish.Matte) } } }).Ok);
        Assert.Equal([GameFolder.WeaponBundle], installer.Load().Files.Keys);

        Assert.False(installer.IsStale(manifest));
        // Changing versions.test.txt after the apply makes the same manifest count as stale.
        File.WriteAllText(Path.Combine(game, "versions.test.txt"), "1.1");
        Assert.True(installer.IsStale(manifest));

        var removed = installer.RemoveAll();
        Assert.Equal(1, removed.Removed);
        Assert.False(File.Exists(written));
        Assert.Empty(installer.Load().Applied);
    }

    [Fact]
    public void Bc1_blocks_decode_back_close_to_the_input()
    {
        // Eight by eight pixels make four 4x4 blocks, one per pattern, chosen by (x / 4, y / 4).
        const int size = 8;
        var bgra = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // A flat block, a grey ramp, a colour ramp and a two-colour block.
                int i = (y * size + x) * 4;
                (byte r, byte g, byte b) c = (x / 4, y / 4) switch
                {
                    (0, 0) => (200, 116, 58),
                    (1, 0) => ((byte)(x * 30), (byte)(x * 30), (byte)(x * 30)),
                    (0, 1) => ((byte)(40 + y * 20), 60, (byte)(220 - y * 20)),
                    _ => (x + y) % 2 == 0 ? ((byte)255, (byte)40, (byte)40) : ((byte)20, (byte)20, (byte)200),
                };
                (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]) = (c.b, c.g, c.r, 255);
            }

        // The encoded blocks go through Avtx and the same decoder the install test uses.
        var decoded = AvalancheTexture.Decode(GameFolder.Avtx(size, size, BcEncoder.EncodeBc1(bgra, size, size))).Bgra;

        // Every channel, alpha included, may drift by at most 12 in the lossy round trip.
        for (int i = 0; i < bgra.Length; i++)
            Assert.True(Math.Abs(decoded[i] - bgra[i]) <= 12, $"{i}: {bgra[i]} -> {decoded[i]}");
    }

    [Fact]
    public void Bake_paints_the_styled_parts_and_leaves_the_others_as_they_were()
    {
        const int size = 8;
        SkinPartInfo[] parts = [new("stock", "Stock", "furniture", false, ""), new("receiver", "Receiver", "receiver", true, ""),
            new("barrel", "Barrel", "barrel", true, "")];
        // Columns 0-3 the stock, 4-5 the receiver, 6-7 the barrel; the top row no part at all.
        var map = Enumerable.Range(0, size * size).Select(i => i < size ? SkinSubject.None : (byte)(i % size < 4 ? 0 : i % size < 6 ? 1 : 2)).ToArray();
        // A varying diffuse map and a flat material map of 77s make any untouched texel easy to
        // tell from a painted one.
        var dif = new DecodedImage(size, size, Enumerable.Range(0, size * size * 4).Select(i => (byte)(100 + i % 37)).ToArray());
        var mpm = new DecodedImage(size, size, Enumerable.Repeat((byte)77, size * size * 4).ToArray());
        // A finish alone is a style too: the barrel turns matte in its own colours.
        var recipe = new SkinRecipe { Parts = { ["stock"] = PartStyle.Of("#FF0000", SkinFinish.Matte), ["barrel"] = PartStyle.Of(null, SkinFinish.Matte) } };

        var (outDif, outMpm) = SkinBaker.Bake(SkinKind.Weapon, parts, map, size, dif, mpm, recipe);

        for (int t = 0; t < size * size; t++)
        {
            var px = outDif.Bgra.AsSpan(t * 4, 4);
            if (map[t] == 0) Assert.True(px[2] > 150 && px[1] < 20 && px[0] < 20, $"texel {t} is red");
            // Stock and barrel carry a finish. Receiver texels and the top row have no style and
            // must come out byte for byte as they went in.
            if (map[t] is 0 or 2)
                Assert.Equal((219, 0), (outMpm!.Bgra[t * 4 + 1], outMpm.Bgra[t * 4]));   // matte roughness, no metal
            else
            {
                Assert.True(px.SequenceEqual(dif.Bgra.AsSpan(t * 4, 4)), $"texel {t} is untouched");
                Assert.True(outMpm!.Bgra.AsSpan(t * 4, 4).SequenceEqual(mpm.Bgra.AsSpan(t * 4, 4)));
            }
        }
    }

    [Fact]
    public void Preset_store_keeps_added_renamed_duplicated_and_deleted_presets_across_reloads()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "presets.json");
        var store = new SkinPresetStore(path);
        var builtIn = store.All.First(p => p.BuiltIn);
        // The name is passed with surrounding spaces; the second, empty map is why the atv lookup
        // below gives null.
        var added = store.Add(" Autumn ", new() { ["furniture"] = PartStyle.Of("#9C8A62", SkinFinish.Satin) }, new());
        Assert.True(store.Rename(added.Id, "Fall"));
        var copy = store.Duplicate(builtIn);
        store.SetFavorite(builtIn.Id, true);
        // A built-in preset can be made a favourite but can be neither deleted nor renamed.
        Assert.False(store.Delete(builtIn.Id));
        Assert.False(store.Rename(builtIn.Id, "Mine now"));

        // A new store on the same file shows what was saved.
        var reloaded = new SkinPresetStore(path);
        var fall = reloaded.All.Single(p => p.Id == added.Id);
        Assert.Equal("Fall", fall.Name);
        Assert.Equal(PartStyle.Of("#9C8A62", SkinFinish.Satin), fall.StyleFor(atv: false, "furniture"));
        Assert.Null(fall.StyleFor(atv: true, "panels"));
        Assert.Equal(builtIn.Name + " copy", reloaded.All.Single(p => p.Id == copy.Id).Name);
        Assert.True(reloaded.All.Single(p => p.Id == builtIn.Id).Favorite);

        Assert.True(reloaded.Delete(copy.Id));
        Assert.DoesNotContain(new SkinPresetStore(path).All, p => p.Id == copy.Id);
    }

    [Fact]
    public void SkinColor_parses_and_normalises_hex()
    {
        // Normalize trims, uppercases and adds the #; short input, non-hex input and null all give
        // null.
        Assert.Equal("#C8743A", SkinColor.Normalize(" #c8743a "));
        Assert.Equal("#C8743A", SkinColor.Normalize("C8743A"));
        Assert.Null(SkinColor.Normalize("#C874"));
        Assert.Null(SkinColor.Normalize("#C8743G"));
        Assert.Null(SkinColor.Normalize(null));

        Assert.True(SkinColor.TryParse("#c8743a", out var r, out var g, out var b));
        Assert.Equal((200, 116, 58), (r, g, b));
        Assert.Equal("#C8743A", SkinColor.Format(r, g, b));
        Assert.False(SkinColor.TryParse("tan", out _, out _, out _));
    }
}
