    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Deadeye.Core;
    using Deadeye.Domain;
    using Deadeye.GameData;
    using Deadeye.Interop;

    namespace Deadeye.ViewModels;

    public sealed partial class LiveViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Puts the hunter 200 m downwind of the next herd on the trophy tour and points the Guide at
        /// it. Each press moves on to the next stop.
        /// </summary>
        public async void TrophyTour()
        {
            if (_live == null || !CanTeleport) { Notify?.Invoke("Trophy tour: " + (PlayerUnavailable ?? "not linked to the game")); return; }
            if (_live.PlayerPosition() is not Vec3 me) { Notify?.Invoke("Trophy tour: your hunter isn't linked yet"); return; }
            var stops = TourStops(me);
            if (stops.Count == 0) { Notify?.Invoke("Trophy tour: no located herd in your save holds a Great One, a rare coat or a Diamond-range animal"); return; }
            // The index advances before the teleport, so a failed teleport still moves the next
            // press on. The modulo keeps it in range when the list of stops shrinks between
            // presses.
            _tourIndex = (_tourIndex + 1) % stops.Count;       // press again for the next, not the same one
            var stop = stops[_tourIndex];
            Vec2 herd = stop.ZoneAt ?? stop.At;
            // Height is unknown for a herd position, so Y is NaN and only X and Z are meaningful.
            Vec3 herd3 = new(herd.X, double.NaN, herd.Y);
            var wind = WindNow();
            Vec3 upwind = wind?.Direction ?? Normalize(new Vec3(me.X - herd3.X, 0, me.Z - herd3.Z));  // no wind yet: straight back
            // The hunter lands 200 m from the herd along the wind's direction, or, with no wind
            // read, along the line from the herd back toward the hunter. Vec2.Y pairs with world
            // Z. Example: herd (1000, 500) and direction (0.6, 0, 0.8) give (1120, 660).
            Vec2 destination = new(herd.X + upwind.X * 200, herd.Y + upwind.Z * 200);
            string label = $"{stop.Species.Name} herd {stop.Number}";
            // A failed teleport ends here without pointing the Guide or notifying.
            if (!await TeleportAsync(new TeleportTarget(destination, null, $"200 m downwind of {label}"), null, true)) return;
            GuideTo(label, herd3);
            Notify?.Invoke($"Trophy tour {_tourIndex + 1} of {stops.Count}: {label} holds {stop.Highlight}{(stop.ZoneNow != null ? ", its " + stop.ZoneNow : "")}; it's 200 m upwind of you, the Guide is on it (press again for the next, Back to return)");
        }

        // The nearest Great One the radar holds, leaving out birds and hurt animals.
        (LiveAnimal Animal, AnimalLook Look)? NearestGreatOne(Vec3 me)
        {
            if (_live == null) return null;
            // A null from AnimalHurt counts as unhurt. Only a definite true leaves an animal out.
            // Animals with Character 0 have nothing to look up.
            return _animals
                .Where(a => a.Character != 0 && a.Group != "birds" && _live.AnimalHurt(a.Character) != true)
                .Select(a => (Animal: a, Look: _live.AnimalLookOf(a.Character)))
                .Where(x => x.Look is { GreatOne: true })
                .OrderBy(x => x.Animal.Position.HorizontalDistanceTo(me))
                .Select(x => ((LiveAnimal, AnimalLook)?)(x.Animal, x.Look))
                .FirstOrDefault();
        }

        /// <summary>
        /// Autopilot to the nearest Great One in radar range, or else to the herds in the save that
        /// hold one.
        /// </summary>
        public async void GreatOneAutopilot()
            => await TrophyAutopilot("Great One autopilot", "greatone",
                me => NearestGreatOne(me) is { } g ? (g.Animal, "Great One " + EspName(g.Animal.Kind)) : null,
                me => HerdStops((SaveAnimalsSource?.Invoke() ?? Array.Empty<AnimalRecord>()).Where(a => a.IsGreatOne)
                                    .Select(a => (a.Herd, "a Great One")), me),
                "no Great One within the radar's range, and no located herd in your save holds one",
                "no Great One found at its herd's zones; it may be on the move (Trophy tour and the Guide can find it)");

        /// <summary>Up to four zones of each herd among <paramref name="herds"/>, those nearest the hunter, each with the herd's name and what it holds.</summary>
        static List<(Vec2 At, string Herd, string Animal)> HerdStops(IEnumerable<(HerdRecord Herd, string Animal)> herds, Vec3 me)
        {
            var stops = new List<(Vec2, string, string)>();
            // Each herd appears once, and the description of the first animal listed for it wins.
            foreach (var (h, animal) in herds.GroupBy(x => x.Herd).Select(g => g.First()))
            {
                string herdName = $"{h.Species.Name} herd {h.Index + 1}";
                var zones = h.Zones.Select(z => z.Position).Distinct().ToList();
                // With no zones, the herd's own location stands in. A herd with neither adds no
                // stops.
                if (zones.Count == 0 && h.Location is Vec2 at) zones.Add(at);
                // Zones are ranked by flat distance, with zone Y against the hunter's Z, and at
                // most four are kept per herd.
                foreach (var zone in zones.OrderBy(s => Math.Sqrt((s.X - me.X) * (s.X - me.X) + (s.Y - me.Z) * (s.Y - me.Z))).Take(4))
                    stops.Add((zone, herdName, animal));
            }
            return stops;
        }

        /// <summary>
        /// Autopilot to the nearest Diamond-range animal in radar range, by its trophy score and the
        /// game's own tables, or else to the herds in the save that hold one.
        /// </summary>
        public async void DiamondAutopilot()
        {
            // A running hunt holds _huntCts, so a press while it is set cancels instead of
            // starting a second one.
            if (_huntCts != null) { _huntCts.Cancel(); return; }   // the same press toggles it off
            if (HarvestUnavailable != null) { Notify?.Invoke("Diamond autopilot: " + HarvestUnavailable); return; }
            // The tables load on first request. Until then, the press only reports that they are
            // loading.
            if (Types() == null) { Notify?.Invoke("Diamond autopilot: reading the game's animal tables; press again in a moment"); return; }
            var live = _live!;
            // The full population is read once, off the UI thread, before the autopilot starts.
            // The herd fallback then works from that snapshot.
            var all = await Task.Run(() => live.PopulationTrophies(false));
            await TrophyAutopilot("Diamond autopilot", "diamond", me => NearestDiamond(me),
                me => DiamondHerds(all, me),
                "no Diamond-range animal within the radar's range, and none in a herd your save has located",
                "no Diamond found; its herd may be on the move");
        }

        (LiveAnimal Animal, string Trophy)? NearestDiamond(Vec3 me)
        {
            if (_live is not { } live || _types is not { } types) return null;
            var trophies = live.PopulationTrophies(true).ToDictionary(t => t.Character, t => t);
            foreach (LiveAnimal a in _animals.Where(a => a.Character != 0 && a.Group != "birds" && live.AnimalHurt(a.Character) != true).OrderBy(a => a.Position.HorizontalDistanceTo(me)))
            {
                if (!trophies.TryGetValue(a.Character, out var t)) continue;
                var type = TrophyScores.TypeOf(types, t.SpeciesKeyHash);
                // Trophies whose species has no type in the tables are skipped.
                if (type != null && TrophyScores.Band(type, t) == TrophyBand.Diamond)
                    return (a, $"Diamond {EspName(a.Kind)} ({t.Score:0.#})");
            }
            return null;
        }

        /// <summary>
        /// The herds in the save of the Diamond-range animals the live population holds outside the
        /// radar, with their zones nearest the hunter.
        /// </summary>
        List<(Vec2 At, string Herd, string Animal)> DiamondHerds(IReadOnlyList<LiveTrophy> all, Vec3 me)
        {
            var herds = new List<(HerdRecord Herd, string Animal)>();
            if (_types is { } types && SaveAnimalsSource?.Invoke() is { Count: > 0 } list)
            {
                // A trophy's Id is its animal's index in the save's list.
                foreach (LiveTrophy r in all.Where(r => !r.GreatOne && r.Character == 0))
                {
                    // Ids past the end of the save's list have no herd and are skipped.
                    if (r.Id >= list.Count) continue;
                    var type = TrophyScores.TypeOf(types, r.SpeciesKeyHash);
                    if (type != null && TrophyScores.Band(type, r) == TrophyBand.Diamond)
                        herds.Add((list[(int)r.Id].Herd, $"a Diamond-range {(r.Male ? "male" : "female")} ({r.Score:0.#})"));
                }
            }
            return HerdStops(herds, me);
        }

        /// <summary>
        /// Autopilot to the nearest rare-coat animal in radar range, or else to the herds in the save
        /// that hold one.
        /// </summary>
        public async void RareCoatAutopilot()
        {
            if (_huntCts != null) { _huntCts.Cancel(); return; }   // the same press toggles it off
            if (HarvestUnavailable != null) { Notify?.Invoke("Rare coat autopilot: " + HarvestUnavailable); return; }
            if (Types() == null) { Notify?.Invoke("Rare coat autopilot: reading the game's animal tables; press again in a moment"); return; }
            var live = _live!;
            var all = await Task.Run(() => live.PopulationTrophies(false));
            await TrophyAutopilot("Rare coat autopilot", "rarecoat", me => NearestRareCoat(me),
                me => RareCoatHerds(all, me),
                "no rare coat within the radar's range, and none in a herd your save has located",
                "no rare coat found; its herd may be on the move");
        }

        /// <summary>The game's own Coat for the trophy's own species and variation, null when the game has none.</summary>
        (CoatEntry Entry, string Name)? CoatOfRecord(LiveTrophy r)
        {
            if (_live is not { } live || r.TypeObject == 0) return null;
            // The coat is matched by the trophy's coat index. With no match there is no coat of
            // record.
            if (live.CoatsOfType(r.TypeObject).Select(c => (CoatEntry?)c).FirstOrDefault(c => c!.Value.Index == (int)r.CoatIndex) is not { } entry) return null;
            var type = _types is { } types ? TrophyScores.TypeOf(types, r.SpeciesKeyHash) : null;
            // Fur keys are hashed to match the entry's key hash. With no match, the name falls
            // back to "rare coat".
            string name = type?.Furs.FirstOrDefault(x => Lookup3.Hash(x.Key) == entry.KeyHash)?.Name ?? "rare coat";
            return (entry, name);
        }

        /// <summary>
        /// A rarity of 2 or more counts as rare. A null coat is never rare.
        /// </summary>
        static bool IsRare((CoatEntry Entry, string Name)? c) => c is { Entry.Rarity: >= 2 };

        (LiveAnimal Animal, string What)? NearestRareCoat(Vec3 me)
        {
            if (_live is not { } live) return null;
            var trophies = live.PopulationTrophies(true).ToDictionary(t => t.Character, t => t);
            foreach (LiveAnimal a in _animals.Where(a => a.Character != 0 && a.Group != "birds" && live.AnimalHurt(a.Character) != true).OrderBy(a => a.Position.HorizontalDistanceTo(me)))
            {
                // The radar's own look for the animal shows a rare coat.
                if (live.AnimalLookOf(a.Character) is { GreatOne: false, RareCoat: true } look && look.CoatShown is { } shown)
                    return (a, shown + " " + EspName(a.Kind));
                // Or, where the look has no coat, the one the trophy's own coat index points at.
                if (trophies.TryGetValue(a.Character, out var t) && !t.GreatOne && live.AnimalLookOf(a.Character)?.Coat == null
                    && CoatOfRecord(t) is var c2 && IsRare(c2))
                    return (a, c2.Value.Name.ToLowerInvariant() + " " + EspName(a.Kind));
            }
            return null;
        }

        /// <summary>
        /// The herds in the save of the rare-coat animals the live population holds outside the radar,
        /// with their zones nearest the hunter.
        /// </summary>
        List<(Vec2 At, string Herd, string Animal)> RareCoatHerds(IReadOnlyList<LiveTrophy> all, Vec3 me)
        {
            var herds = new List<(HerdRecord Herd, string Animal)>();
            if (SaveAnimalsSource?.Invoke() is { Count: > 0 } list)
                foreach (LiveTrophy r in all.Where(r => !r.GreatOne && r.Character == 0))
                    if (r.Id < list.Count && CoatOfRecord(r) is var c && IsRare(c))
                        herds.Add((list[(int)r.Id].Herd, $"a {c!.Value.Name.ToLowerInvariant()} {(r.Male ? "male" : "female")}"));
            return HerdStops(herds, me);
        }

        /// <summary>
        /// A null source, or a null result, means no save animals.
        /// </summary>
        public Func<IReadOnlyList<AnimalRecord>?>? SaveAnimalsSource { get; set; }

        public bool CleanView
        {
            get => _cleanView;
            set
            {
                // Setting the same value raises no notice and no change events.
                if (value == _cleanView) return;
                // The notice is raised while _cleanView is still false in both directions: before
                // the flag is set when turning on, and after it is cleared when turning off.
                if (value) { Notify?.Invoke("Clean view on: nothing of Deadeye's is drawn over the game"); _cleanView = true; }
                else { _cleanView = false; Notify?.Invoke("Clean view off: Deadeye's drawings are back"); }
                // OverlayWanted is raised too, so anything bound to it re-reads.
                OnPropertiesChanged(nameof(CleanView), nameof(OverlayWanted));
                ControlsChanged?.Invoke();
            }
        }

        public string? ProgressUnavailable
        {
            get
            {
                if (_live == null) return "not linked to the game";
                if (!_live.ProgressSupported) return "this game version keeps your progress differently";
                // Null means progress is readable. Any text is the reason it isn't.
                return _live.Progress() == null ? "your progress isn't readable right now" : null;
            }
        }

        /// <summary>
        /// Empty when progress can't be read. Example: 1234567 cash shows as "$1,234,567" in a
        /// culture using commas.
        /// </summary>
        public string CashLabel => _live?.Progress() is LiveProgress p ? $"${p.Cash:N0}" : "";

        public string PointsLabel => _live?.Progress() is LiveProgress p ? $"{p.SkillPoints} skill · {p.PerkPoints} perk" : "";
    }
