namespace Deadeye.Domain;

/// <summary>A skin part's surface. Original keeps the game's own; the rest in the order the skins page shows them.</summary>
public enum SkinFinish { Original, Matte, Satin, Gloss, Metallic, Brushed, Chrome, Blued, Walnut, Carbon, Leather, Candy, Pearl, HighGloss, Neon }

/// <summary>How a co-op hunt is won; the first is the default.</summary>
public enum WinCondition { HighestTrophyScore, FirstDiamond, MostHarvests, HeaviestHarvest }
