using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Deadeye.Domain;

namespace Deadeye.GameData;

/// <summary>
/// What the shooting grounds look like this minute.
///
/// None of this is in the plain-text front of a save, so it's a read of the files the game rewrites as it runs: which reserve the player's standing in,
/// where they are, when it is, what's been shot out here before. Which species live in a reserve and who's in which herd is in
/// animal_population_{reserve}; the need zones and the trophy record are in their own files.
///
/// The game owns all of them, so a read can race a write; files are opened shared and retried, and whatever won, what's here is already past.
/// </summary>
public static class GameSnapshotReader
{
    /// <summary>
    /// The files worth watching: the reserve's company, the player's, the trophy record, where the need zones are. Names ending in <c>-bios</c> or
    /// <c>.tmp</c> are left out.
    /// </summary>
    public static readonly string[] SourcePrefixes =
    {
        "animal_population_",
        "playerinformation_adf",
        "thp_player_profile_adf",
        "hunting_log_adf",
        "found_need_zones_adf",
        "reserveworlddata_adf",
    };

    /// <summary>
    /// Prefix and suffix checks ignore case.
    /// </summary>
    public static bool Matters(string fileName) =>
        !fileName.EndsWith("-bios", StringComparison.OrdinalIgnoreCase) &&
        !fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) &&
        SourcePrefixes.Any(p => fileName.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only reserveworlddata_adf is required; if it is missing, empty or unreadable, this throws
    /// InvalidDataException. Any other file can be absent or unreadable, and the snapshot is built
    /// without it.
    /// </summary>
    public static GameSnapshot Read(
        SaveFolder folder,
        IReadOnlyDictionary<string, string>? speciesNames = null,
        IReadOnlyDictionary<string, string>? reserveNames = null)
    {
        var sources = new List<SourceFile>();
        var warnings = new List<string>();
        var learned = new Dictionary<uint, SpeciesRef>();

        // Every call adds exactly one entry to sources. It returns null for a file that is
        // missing, all zeros or unreadable, so callers must null-check. Only a required file
        // throws.
        Dictionary<string, object?> Load(string file, bool required = false)
        {
            var path = Path.Combine(folder.Path, file);
            if (!File.Exists(path))
            {
                sources.Add(new SourceFile(file, null, "missing"));
                if (required) throw new InvalidDataException(file + " is missing from " + folder.Path + ".");
                return null!;
            }

            var written = File.GetLastWriteTimeUtc(path);
            try
            {
                var bytes = ReadShared(path);
                // A zero-length file also passes this check, so it is reported as empty too.
                if (bytes.All(b => b == 0))
                {
                    // A manual-backup slot nothing was ever written to.
                    sources.Add(new SourceFile(file, written, "empty"));
                    if (required) throw new InvalidDataException(file + " in " + folder.Path + " is empty.");
                    return null!;
                }
                var root = SaveContainer.Read(bytes).Read() as Dictionary<string, object?>;
                sources.Add(new SourceFile(file, written, "ok"));
                return root!;
            }
            catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException or IndexOutOfRangeException or InvalidCastException)
            {
                sources.Add(new SourceFile(file, written, "unreadable"));
                if (required) throw new InvalidDataException(file + " couldn't be read: " + e.Message, e);
                warnings.Add(file + " couldn't be read (" + e.Message + ").");
                return null!;
            }
        }

        // The catalog goes first. A hash it can't identify falls back to one learned from the
        // harvest log, and failing that the unidentified ref is returned.
        SpeciesRef IdentifyKind(uint hash)
        {
            var s = SpeciesCatalog.FromLocalizationHash(hash, speciesNames);
            if (s.Identified) return s;
            return learned.TryGetValue(hash, out var plain) ? plain : s;
        }

        // ---- the place: which reserve, where the player's standing, when it is ----
        var world = Load("reserveworlddata_adf", required: true)!;
        // This index names the population file, picks the last position and filters the need
        // zones.
        int reserveIndex = Convert.ToInt32(world["Reserve"], CultureInfo.InvariantCulture);

        double? timeOfDay = null;
        var lastSeen = new Dictionary<int, Vec2>();
        var player = Load("playerinformation_adf");
        if (player is not null)
        {
            timeOfDay = Convert.ToDouble(player["TimeOfDay"], CultureInfo.InvariantCulture);
            // The record of its last position in every reserve it's been in.
            if (player.TryGetValue("LastPlayerPositions_Memory", out var memory) &&
                memory is Dictionary<string, object?> memoryStore &&
                memoryStore["ChainMemory"] is List<object?> entries)
            {
                foreach (var item in entries.Cast<Dictionary<string, object?>>())
                {
                    var vector = (Dictionary<string, object?>)item["Value"]!;
                    // Only X and Z are kept, as a map point; height is dropped. A repeated reserve
                    // key overwrites the earlier entry.
                    lastSeen[Convert.ToInt32(item["Key"], CultureInfo.InvariantCulture)] = new Vec2(
                        Convert.ToDouble(vector["X"], CultureInfo.InvariantCulture),
                        Convert.ToDouble(vector["Z"], CultureInfo.InvariantCulture));
                }
            }
        }
        // Null when the player file is missing or has no entry for this reserve.
        Vec2? position = lastSeen.TryGetValue(reserveIndex, out var here) ? here : null;

        // ---- what's been shot out here: the per-species top harvests teach the hashes of species the names don't cover ----
        var hunting = Load("hunting_log_adf");
        // This block must run before the need zones and harvests are read, because IdentifyKind
        // falls back on the hashes learned here. Only species the catalog already identifies teach
        // anything.
        if (hunting?["TopHarvestsBySpecies"] is List<object?> bySpecies)
        {
            foreach (var species in bySpecies.Cast<Dictionary<string, object?>>())
            {
                var resolved = SpeciesCatalog.FromPlainHash(Convert.ToUInt32(species["SpeciesName"], CultureInfo.InvariantCulture), speciesNames);
                if (!resolved.Identified) continue;
                foreach (var harvest in ((List<object?>)species["TopHarvest"]!).Cast<Dictionary<string, object?>>())
                {
                    var kind = Convert.ToUInt32(harvest["SpeciesName"], CultureInfo.InvariantCulture);
                    // TryAdd keeps the first species to claim a hash, so a later entry under
                    // another species never overrides it.
                    learned.TryAdd(kind, resolved with { Hash = kind });
                }
            }
        }

        // ---- the terrain: need zones, pinned to the reserve ----
        var zones = new List<ZoneRecord>();
        var needZones = Load("found_need_zones_adf");
        if (needZones?["NZData"] is List<object?> collections)
        {
            foreach (var collection in collections.Cast<Dictionary<string, object?>>())
            {
                if (Convert.ToInt32(collection["ReserveId"], CultureInfo.InvariantCulture) != reserveIndex) continue;
                foreach (var zone in ((List<object?>)collection["NeedZoneData"]!).Cast<Dictionary<string, object?>>())
                {
                    var at = (Dictionary<string, object?>)zone["Position"]!;
                    var id = (uint)Convert.ToInt32(zone["NeedZoneId"], CultureInfo.InvariantCulture);
                    // Id is "Z" plus the top five hex digits of the raw id; for example 0x1A2B3C4D
                    // gives "Z1A2B3". Two zones can share it, so links go by RawId.
                    zones.Add(new ZoneRecord
                    {
                        Id = $"Z{id:X8}"[..6],
                        RawId = id,
                        Kind = Convert.ToInt32(zone["NeedType"], CultureInfo.InvariantCulture) switch
                        {
                            1 => NeedKind.Drink, 2 => NeedKind.Feed, 3 => NeedKind.Rest, _ => NeedKind.Unknown,
                        },
                        Position = new Vec2(
                            Convert.ToDouble(at["X"], CultureInfo.InvariantCulture),
                            Convert.ToDouble(at["Z"], CultureInfo.InvariantCulture)),
                        Elevation = Convert.ToDouble(at["Y"], CultureInfo.InvariantCulture),
                        StartHour = Convert.ToDouble(zone["NeedZoneStartTimeHours"], CultureInfo.InvariantCulture),
                        EndHour = Convert.ToDouble(zone["NeedZoneEndTimeHours"], CultureInfo.InvariantCulture),
                        // AnimalTypeLocalizationName in the zone file is the animal type's hash
                        Species = IdentifyKind(Convert.ToUInt32(zone["AnimalTypeLocalizationName"], CultureInfo.InvariantCulture)),
                    });
                }
            }
        }
        // Keeps the first zone for a repeated RawId, since ToDictionary would throw on a duplicate
        // key.
        var zoneLookup = zones.GroupBy(z => z.RawId).ToDictionary(g => g.Key, g => g.First());

        // ---- herds + animals ----
        var herds = new List<HerdRecord>();
        var animals = new List<AnimalRecord>();
        var presentSpecies = new List<SpeciesRef>();
        DateTime? populationWritten = null;
        byte[]? pressureMap = null;

        // The game keeps a pool of replacements for each kind and pulls one out when it spawns something new - so what's left in a
        // pool is what's about to come, by sex, weight and score. Keyed by population index.
        var spawns = new List<SpawnRecord>();

        var activity = Load("animal_population_" + reserveIndex);
        if (activity is not null)
        {
            // Stamped after the read, so a write that lands in between makes it newer than the
            // data.
            populationWritten = File.GetLastWriteTimeUtc(Path.Combine(folder.Path, "animal_population_" + reserveIndex));

            // Hunting pressure, one byte per map cell, on the game's own scale.
            if (activity.TryGetValue("HuntingPressureMap", out var mapValue) &&
                mapValue is List<object?> mapBytes)
            {
                pressureMap = mapBytes.Select(c => Convert.ToByte(c, CultureInfo.InvariantCulture)).ToArray();
            }

            // Starts at -1 and is bumped first thing, so index is the population's position in the
            // file, counting populations that are skipped further down.
            int index = -1;
            foreach (var population in ((List<object?>)activity["Populations"]!).Cast<Dictionary<string, object?>>())
            {
                index++;
                // Resolve by the population's own hash, not its position
                var species = SpeciesCatalog.FromPopulationHash(Convert.ToUInt32(population["NameHashId"], CultureInfo.InvariantCulture), speciesNames);
                var groups = (List<object?>)population["Groups"]!;
                // The pool of animals waiting to be spawned in as replacements - their traits when the game next pulls one out
                if (population.TryGetValue("RepopulateData", out var poolValue) &&
                    poolValue is List<object?> pool)
                {
                    for (int p = 0; p < pool.Count; p++)
                    {
                        // p still advances past a skipped entry, so PoolIndex stays the entry's
                        // position in the pool.
                        if (pool[p] is not Dictionary<string, object?> poolRecord) continue;
                        spawns.Add(new SpawnRecord(
                            Population: index, Index: p, Species: species,
                            Sex: Convert.ToInt32(poolRecord["Gender"], CultureInfo.InvariantCulture) == 2 ? Sex.Female : Sex.Male,
                            Weight: Convert.ToSingle(poolRecord["Weight"], CultureInfo.InvariantCulture),
                            Score: Convert.ToSingle(poolRecord["Score"], CultureInfo.InvariantCulture)));
                    }
                }
                // The pool is read before this check, so a species with no herds in the reserve
                // can still list spawns, but it stays out of the species list and the reserve
                // guess.
                if (groups.Count == 0) continue; // a species not present here

                presentSpecies.Add(species);
                var herdsHere = new List<AnimalRecord>();
                // Animal ids come out as prefix-herd-animal, both counted from 1.
                var herdPrefix = species.Identified ? species.Key.Split(':').Last() : SpeciesCatalog.UserKey(species.Hash)[..4];

                for (int g = 0; g < groups.Count; g++)
                {
                    var herdRecord = (Dictionary<string, object?>)groups[g]!;
                    // Resolves which habitat zones the game has the herd using right now.
                    var path = ((List<object?>)herdRecord["NeedZonePathGuids"]!)
                        .Select(x => Convert.ToUInt32(x, CultureInfo.InvariantCulture)).ToArray();
                    var herd = new HerdRecord { Species = species, Index = g, PathZoneIds = path };
                    // A path can name the same zone more than once. Each zone is linked once, and
                    // ids from other reserves or unknown ids are skipped.
                    foreach (var zoneId in path.Distinct())
                    {
                        if (!zoneLookup.TryGetValue(zoneId, out var zone)) continue;
                        herd.Zones.Add(zone);
                        zone.Herds.Add(herd);
                    }
                    if (herd.Zones.Count > 0)
                    {
                        // Mean of the linked zones' positions; zones at (100, 200) and (300, 400)
                        // give (200, 300). With no known zones it stays unset, and every member's
                        // distance is null.
                        herd.Location = new Vec2(herd.Zones.Average(z => z.Position.X), herd.Zones.Average(z => z.Position.Y));
                    }

                    var members = (List<object?>)herdRecord["Animals"]!;
                    for (int a = 0; a < members.Count; a++)
                    {
                        var animalRecord = (Dictionary<string, object?>)members[a]!;
                        var animal = new AnimalRecord
                        {
                            Id = $"{herdPrefix}-{g + 1}-{a + 1}",
                            Species = species,
                            Sex = Convert.ToInt32(animalRecord["Gender"], CultureInfo.InvariantCulture) switch
                            {
                                1 => Sex.Male, 2 => Sex.Female, _ => Sex.Unknown,
                            },
                            WeightKg = Math.Round(Convert.ToDouble(animalRecord["Weight"], CultureInfo.InvariantCulture), 2),
                            Score = Math.Round(Convert.ToDouble(animalRecord["Score"], CultureInfo.InvariantCulture), 2),
                            WeightRaw = Convert.ToSingle(animalRecord["Weight"], CultureInfo.InvariantCulture),
                            ScoreRaw = Convert.ToSingle(animalRecord["Score"], CultureInfo.InvariantCulture),
                            Herd = herd,
                            PopulationIndex = index,
                            GroupIndex = g,
                            AnimalIndex = a,
                            RecordId = Convert.ToUInt32(animalRecord["Id"], CultureInfo.InvariantCulture),
                            Seed = Convert.ToUInt32(animalRecord["VisualVariationSeed"], CultureInfo.InvariantCulture),
                            IsScripted = Convert.ToInt32(animalRecord["IsScripted"], CultureInfo.InvariantCulture) != 0,
                            IsGreatOne = animalRecord["FeatureModifiers"] is Dictionary<string, object?> features &&
                                         Convert.ToInt32(features["Flags"], CultureInfo.InvariantCulture) == 1,
                        };
                        // How far the herd's centre is from the player.
                        animal.DistanceMeters = herd.Location is { } home && position is { } you ? home.DistanceTo(you) : null;
                        herd.Animals.Add(animal);
                        herdsHere.Add(animal);
                    }

                    herds.Add(herd);
                }

                // Rank within the species by score, then weight.
                var ranked = herdsHere.OrderByDescending(a => a.Score).ThenByDescending(a => a.WeightKg).ToList();
                for (int r = 0; r < ranked.Count; r++)
                {
                    ranked[r].Rank = r + 1;
                    ranked[r].RankOf = ranked.Count;
                }
                // Added in herd and file order, not rank order.
                animals.AddRange(herdsHere);
            }
        }
        else
        {
            warnings.Add("The game hasn't saved an animal population for this reserve yet. It writes one when you leave the reserve or quit to the menu.");
        }

        // ---- harvests ----
        // Top harvests per species, then the rest of the history.
        var harvests = new List<HarvestRecord>();
        if (hunting is not null)
        {
            // Keyed on the raw float score, before rounding. Top harvests go in first, so a
            // duplicate keeps IsTopHarvest true.
            var seen = new HashSet<(uint Kind, float Score, uint When)>();
            int n = 0;
            // Values not listed here, 4 among them, give Medal.None.
            static Medal MedalOf(int value) => value switch
            {
                0 => Medal.Diamond, 1 => Medal.Gold, 2 => Medal.Silver, 3 => Medal.Bronze, 5 => Medal.GreatOne, _ => Medal.None,
            };
            void Add(Dictionary<string, object?> entry, bool top)
            {
                var kind = Convert.ToUInt32(entry["SpeciesName"], CultureInfo.InvariantCulture);
                var score = Convert.ToSingle(entry["Score"], CultureInfo.InvariantCulture);
                var when = Convert.ToUInt32(entry["Timestamp"], CultureInfo.InvariantCulture);
                // The same harvest turns up under the top list and the history below too. Unique by (species, score, when).
                if (!seen.Add((kind, score, when))) return;
                harvests.Add(new HarvestRecord
                {
                    Id = "H" + (++n).ToString("000"),
                    Species = IdentifyKind(kind),
                    Score = Math.Round(score, 2),
                    Medal = MedalOf(Convert.ToInt32(entry["TrophyScore"], CultureInfo.InvariantCulture)),
                    When = DateTimeOffset.FromUnixTimeSeconds(when).UtcDateTime,
                    IsTopHarvest = top,
                    Variation = entry.TryGetValue("VariationName", out var v) && v is not null ? Convert.ToUInt32(v, CultureInfo.InvariantCulture) : 0,
                });
            }

            // Top harvests go first so that a duplicate found in the history is dropped.
            foreach (var species in ((List<object?>)hunting["TopHarvestsBySpecies"]!).Cast<Dictionary<string, object?>>())
                foreach (var entry in ((List<object?>)species["TopHarvest"]!).Cast<Dictionary<string, object?>>())
                    Add(entry, top: true);
            foreach (var entry in ((List<object?>)hunting["HarvestHistory"]!).Cast<Dictionary<string, object?>>())
                Add(entry, top: false);
        }

        // ---- the player ---- level, XP, money and points from the profile file.
        ProfileRecord? profile = null;
        var prof = Load("thp_player_profile_adf");
        if (prof is not null)
        {
            // A missing or null key reads as 0.
            int Get(string k) => prof.TryGetValue(k, out var v) && v is not null ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : 0;
            profile = new ProfileRecord(Get("Level"), Get("Xp"), Get("Cash"), Get("SkillPoints"), Get("PerkPoints"));
        }

        // Which reserve this is, by its index and the species found there.
        var (reserveName, identified) = ReserveCatalog.Resolve(
            reserveIndex, presentSpecies.Where(s => s.Identified).Select(s => s.Key), reserveNames);

        // Identified species come first, then by name. Harvests are newest first.
        return new GameSnapshot
        {
            Folder = folder,
            ReserveIndex = reserveIndex,
            ReserveName = reserveName,
            ReserveIdentified = identified,
            TimeOfDayHours = timeOfDay,
            PlayerPosition = position,
            LastPositions = lastSeen,
            Species = presentSpecies.OrderBy(s => s.Identified ? 0 : 1).ThenBy(s => s.Name).ToList(),
            Animals = animals,
            Herds = herds,
            Zones = zones,
            Harvests = harvests.OrderByDescending(h => h.When).ToList(),
            Profile = profile,
            PopulationWrittenUtc = populationWritten,
            PlayerWrittenUtc = File.Exists(Path.Combine(folder.Path, "playerinformation_adf")) ? File.GetLastWriteTimeUtc(Path.Combine(folder.Path, "playerinformation_adf")) : null,
            PressureMap = pressureMap,
            Spawns = spawns,
            Sources = sources,
            Warnings = warnings,
        };
    }

    /// <summary>The game writes these in place while we may look, so they're opened shared and retried a few times.</summary>
    public static byte[] ReadShared(string path)
    {
        // Five attempts in all, with 150 ms between them, so a read sleeps at most 600 ms. The
        // fifth IOException propagates. Sharing ReadWrite and Delete lets the game keep writing or
        // replacing the file meanwhile.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
            catch (IOException) when (attempt < 4)
            {
                System.Threading.Thread.Sleep(150);
            }
        }
    }
}
