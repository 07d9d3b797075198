using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>
/// How an animal qualifies as a trophy, and the coats it's compared against.
/// </summary>
/// <param name="MinMedal">
/// The medal to beat, or <see langword="null"/> for "any medal, or none".
/// </param>
/// <param name="RareCoat">Beat a coat just because it's rarer than the cheapest-to-make one?</param>
/// <param name="Coats">The coats to compare against.</param>
public sealed record TrophyRules(
    Medal? MinMedal,
    bool RareCoat,
    IReadOnlyCollection<string> Coats);
