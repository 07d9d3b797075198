using Deadeye.Core;
using Deadeye.Domain;

namespace Deadeye.GameData;

// Display records for files the game has already written.
/// <summary>A displayable water/food/rest zone from the world file, repeated across herd zone paths.</summary>
public sealed class ZoneRecord
{
	public required string Id { get; init; }
	public required uint RawId { get; init; }
	public required NeedKind Kind { get; init; }
	public required Vec2 Position { get; init; }
	public required double Elevation { get; init; }
	public required double StartHour { get; init; }
	public required double EndHour { get; init; }
	public required SpeciesRef Species { get; init; }

	public bool IsActiveAt(double hour) => Clock.InWindow(hour, StartHour, EndHour);
	/// <summary>
	/// Returns 0 while the zone is active; otherwise the hours until its start hour.
	/// </summary>
	public double HoursUntilActive(double hour) => IsActiveAt(hour) ? 0 : Clock.HoursUntil(hour, StartHour);
	public string HoursLabel => Clock.Format(StartHour) + "–" + Clock.Format(EndHour);
	public string KindLabel => Kind switch
	{
		NeedKind.Drink => "Drinking",
		NeedKind.Feed => "Feeding",
		NeedKind.Rest => "Resting",
		_ => "Need zone",
	};
	public string Title => Species.Name + " · " + KindLabel;
	public override string ToString() => $"{Id} · {KindLabel} · {Species.Name}";

	// The herds that path through this zone.
	public List<HerdRecord> Herds { get; } = [];
}

// --------------------------------------------------------------------------
/// <summary>A herd with its animals, the zones on its path and its location, when known.</summary>
public sealed class HerdRecord
{
	public required SpeciesRef Species { get; init; }
	public required int Index { get; init; }
	public required uint[] PathZoneIds { get; init; }
	/// <summary>
	/// Index is zero-based, so Index 0 shows as "herd 1".
	/// </summary>
	public string Label => $"{Species.Name} herd {Index + 1}";

	public List<AnimalRecord> Animals { get; } = [];
	public List<ZoneRecord> Zones { get; } = [];
	// The herd's location in this snapshot, when it could be determined.
	public Vec2? Location { get; set; }
	public bool HasLocation => Location is not null;
}

// --------------------------------------------------------------------------
/// <summary>One animal with weight/sex/coat/rarity, optional player nickname, score percent, and remove/modify annotation state.</summary>
public sealed class AnimalRecord : ObservableObject
{
	public required string Id { get; init; }
	public required SpeciesRef Species { get; init; }
	public required Sex Sex { get; init; }
	public required double WeightKg { get; init; }
	public required double Score { get; init; }
	public required HerdRecord Herd { get; init; }
	// Animals are placed on the map at their herd's location.
	public bool HasLocation => Herd.HasLocation;
	public int PopulationIndex { get; init; }
	public int GroupIndex { get; init; }
	// Order within the population's array.
	public int AnimalIndex { get; init; }

	// Coat and rarity are set after reading, through SetCoat.
	private string? _coat;
	private FurRarity? _coatRarity;
	public string? Coat => _coat;
	public FurRarity? CoatRarity => _coatRarity;
	public bool IsRareCoat => _coatRarity is FurRarity.Rare or FurRarity.VeryRare;

	private string? _nickname;
	public string? Nickname
	{
		get => _nickname;
		set
		{
			// Dependent labels are raised only when the value actually changed.
			if (Set(ref _nickname, value))
			{
				OnPropertiesChanged(nameof(DisplayName), nameof(HasNickname));
			}
		}
	}
	/// <summary>
	/// Any non-null nickname counts, including an empty one.
	/// </summary>
	public bool HasNickname => _nickname is not null;
	public string DisplayName => _nickname is null ? Species.Name : _nickname + " · " + Species.Name;

	// Share of this species' roster range, [0,1]
	private double? _scorePct;
	public double? ScorePct
	{
		get => _scorePct;
		set
		{
			if (Set(ref _scorePct, value))
			{
				OnPropertiesChanged(nameof(ScorePctLabel), nameof(MedalBand));
			}
		}
	}
	/// <summary>
	/// For example, 0.873 shows as "87% of the range". Null shows nothing.
	/// </summary>
	public string ScorePctLabel =>
		_scorePct is double pct ? $"{pct * 100:0}% of the range" : "";
	/// <summary>
	/// A value of 0.96 or above is the diamond band, and 0.85 up to that is gold. Anything lower,
	/// or no value, gives an empty label.
	/// </summary>
	public string MedalBand => _scorePct is double pct
		? pct >= 0.96 ? "Diamond range"
			: pct >= 0.85 ? "Gold range"
			: ""
		: "";

	/// <summary>
	/// Coat and rarity are set together. Nothing is raised when neither changes.
	/// </summary>
	public void SetCoat(string? name, FurRarity? rarity)
	{
		if (_coat == name && _coatRarity == rarity)
		{
			return;
		}
		_coat = name;
		_coatRarity = rarity;
		// Summary is raised as well because it includes the coat name.
		OnPropertiesChanged(nameof(Coat), nameof(CoatRarity), nameof(IsRareCoat), nameof(Summary));
	}

	// Where it stands within its species' roster, and how far away it is.
	public int Rank { get; set; }
	/// <summary>
	/// A Rank of 0 means unranked, and RankLabel stays empty. These setters raise no change
	/// notification.
	/// </summary>
	public int RankOf { get; set; }
	private double? _distance;
	public double? DistanceMeters
	{
		get => _distance;
		set
		{
			if (Set(ref _distance, value))
			{
				OnPropertyChanged(nameof(DistanceLabel));
			}
		}
	}

	// Marked this session: a change queued until the game closes, or one already applied.
	private AnimalChange _change;
	private string _changeNote = "";
	public AnimalChange Change
	{
		get => _change;
		set
		{
			if (Set(ref _change, value))
			{
				OnPropertiesChanged(nameof(ChangeLabel), nameof(IsChanged));
			}
		}
	}
	public string ChangeNote
	{
		get => _changeNote;
		set
		{
			if (Set(ref _changeNote, value))
			{
				OnPropertyChanged(nameof(ChangeLabel));
			}
		}
	}
	public bool IsChanged => _change != AnimalChange.None;
	public string ChangeLabel => _change switch
	{
		AnimalChange.Queued => "Change queued: " + _changeNote + ". Written when you close the game.",
		AnimalChange.Changed => "Changed by Deadeye: " + _changeNote,
		_ => "",
	};
	public string SexLabel => Sex switch
	{
		Sex.Male => "Male",
		Sex.Female => "Female",
		_ => "Unknown",
	};
	/// <summary>
	/// A Great One shows "Great One" in place of its sex.
	/// </summary>
	public string Summary =>
		(IsGreatOne ? $"Great One · {WeightKg:0.#} kg" : $"{SexLabel} · {WeightKg:0.#} kg")
		+ (_coat is null ? "" : " · " + _coat);

	public string RankLabel => Rank is 0 ? "" : $"#{Rank} of {RankOf}";
	/// <summary>
	/// Rank 3 of 200 gives 1.5. The result never falls below 0.1, and an empty roster or an
	/// unranked animal counts as 100.
	/// </summary>
	public double TopPercent => RankOf is 0 || Rank is 0 ? 100 : Math.Max(0.1, Rank * 100.0 / RankOf);
	/// <summary>
	/// Great One takes precedence over any rank. For example, TopPercent 1.5 falls in "Top 5%".
	/// </summary>
	public string TierLabel => IsGreatOne ? "Great One"
		: RankOf is 0 ? ""
		: TopPercent <= 1 ? "Top 1%"
		: TopPercent <= 5 ? "Top 5%"
		: TopPercent <= 15 ? "Top 15%"
		: TopPercent <= 50 ? "Upper half"
		: "Lower half";
	public bool IsTopTier => IsGreatOne || (RankOf > 0 && TopPercent <= 5);
	public string DistanceLabel => DistanceMeters is double distance ? Units.Distance(distance) : "—";

	public bool IsScripted { get; init; }
	public bool IsGreatOne { get; init; }
	public uint RecordId { get; init; }
	public uint Seed { get; init; }
	public float WeightRaw { get; init; }
	// score's raw value as read
	public float ScoreRaw { get; init; }

	private bool _pinned;
	public bool IsPinned
	{
		get => _pinned;
		set => Set(ref _pinned, value);
	}

	public override string ToString() => Id;
}

// --------------------------------------------------------------------------
/// <summary>A harvest record, tagged best-of-species or recent.</summary>
public sealed class HarvestRecord
{
	public required string Id { get; init; }
	public required SpeciesRef Species { get; init; }
	public required double Score { get; init; }
	public required Medal Medal { get; init; }
	public required DateTime When { get; init; }
	// True for the best-scoring animal per species,
	// false for a recent harvest
	public required bool IsTopHarvest { get; init; }
	public uint Variation { get; init; }
	/// <summary>
	/// Medals other than Great One and None show their enum name.
	/// </summary>
	public string MedalLabel => Medal switch { Medal.GreatOne => "Great One", Medal.None => "No medal", _ => Medal.ToString() };
	public string ListLabel => IsTopHarvest ? "Best of species" : "Recent harvest";
	public override string ToString() => Id;
}

// --------------------------------------------------------------------------
/// <summary>Player progression: level, XP, cash, skill and perk points.</summary>
public sealed record ProfileRecord(int Level, long Xp, long Cash, int SkillPoints, int PerkPoints);

/// <summary>A game save file with its last-write time and status.</summary>
public sealed record SourceFile(string Name, DateTime? WrittenUtc, string Status);

/// <summary>One read of the save, consumed by UI and reports alike.</summary>
public sealed class GameSnapshot
{
	public required SaveFolder Folder { get; init; }
	public required int ReserveIndex { get; init; }
	public required string ReserveName { get; init; }
	public required bool ReserveIdentified { get; init; }
	public double? TimeOfDayHours { get; init; }
	public Vec2? PlayerPosition { get; init; }
	public ProfileRecord? Profile { get; init; }
	/// <summary>
	/// Set when the snapshot is constructed, unless given.
	/// </summary>
	public DateTime ReadUtc { get; init; } = DateTime.UtcNow;
	/// <summary>Last known position for each animal, keyed by population index.</summary>
	public IReadOnlyDictionary<int, Vec2> LastPositions { get; init; } = new Dictionary<int, Vec2>();
	// When the population file was last written.
	public DateTime? PopulationWrittenUtc { get; init; }
	// Spawn points read alongside the save.
	public IReadOnlyList<SpawnRecord> Spawns { get; init; } = Array.Empty<SpawnRecord>();
	// One byte of hunting pressure per map cell; non-zero cells are pressured.
	public byte[]? PressureMap { get; init; }
	/// <summary>
	/// A null map counts as no pressured cells.
	/// </summary>
	public int PressuredCells => PressureMap is null ? 0 : PressureMap.Count(b => b != 0);
	public DateTime? PlayerWrittenUtc { get; init; }
	public IReadOnlyList<SpeciesRef> Species { get; init; } = Array.Empty<SpeciesRef>();
	public IReadOnlyList<AnimalRecord> Animals { get; init; } = Array.Empty<AnimalRecord>();
	public IReadOnlyList<HerdRecord> Herds { get; init; } = Array.Empty<HerdRecord>();
	public IReadOnlyList<ZoneRecord> Zones { get; init; } = Array.Empty<ZoneRecord>();
	public IReadOnlyList<HarvestRecord> Harvests { get; init; } = Array.Empty<HarvestRecord>();
	public IReadOnlyList<SourceFile> Sources { get; init; } = Array.Empty<SourceFile>();
	public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

	/// <summary>
	/// Herds whose location could not be determined are left out of the count.
	/// </summary>
	public int LocatedHerds => Herds.Count(h => h.Location is not null);
}
