namespace Deadeye.GameData;

public enum Sex { Unknown, Male, Female }

/// <summary>Which sex a fur is worn by, as the game's animal types store it (0 = either).</summary>
public enum FurSex { Either, Male, Female }

/// <summary>A fur's rarity, the game's values 0-3.</summary>
public enum FurRarity { Common, Uncommon, Rare, VeryRare }

/// <summary>Best first, so ordering by value puts the best medal first.</summary>
public enum Medal { GreatOne, Diamond, Gold, Silver, Bronze, None }

/// <summary>What Deadeye did to an animal: nothing, a change queued, or a change written.</summary>
public enum AnimalChange { None, Queued, Changed }

/// <summary>What a need zone is for, the game's values 1-3.</summary>
public enum NeedKind { Unknown, Drink, Feed, Rest }

/// <summary>Where a change stands: staged and not written yet, written, written and still counted, or written over since.</summary>
public enum ChangeState { Staged, Applied, Countable, Superseded }

/// <summary>What animals a herd grows by.</summary>
public enum HerdAddKind { Normal, Trophy, Diamond }

public enum SkinKind { Weapon, Atv }

public enum OddsInstallState { NotInstalled, Installed, Stale, Foreign }

/// <summary>The ADF format's type meta codes.</summary>
public enum AdfMeta : uint { Primitive, Structure, Pointer, Array, InlineArray, String, Recursive, BitField, Enumeration, StringHash, Deferred }

/// <summary>What the next spawns of a species become.</summary>
public enum SpawnRecipe { DiamondMales, TrophyMales, AllMales, AllFemales }

/// <summary>The one-animal presets of the changer.</summary>
public enum ChangerPreset { Diamond, Trophy, MaxWeight, MakeMale, MakeFemale, GreatOne, NewCoat }
