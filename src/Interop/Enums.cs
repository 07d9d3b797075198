namespace Deadeye.Interop;

/// <summary>Where a trophy sits against its species' own score range; a Great One above them all.</summary>
public enum TrophyBand { None, Gold, Diamond, GreatOne }

/// <summary>How a trophy tag is tinted.</summary>
public enum TrophyTone { Female, Male, Rare, GreatOne }

/// <summary>What a world marker stands for.</summary>
public enum MarkerKind { Zone, Spot, Pin, Guide }
