using Deadeye.Domain;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>A live animal as the map draws it: on the map plane, named as a species of the area.</summary>
public sealed record LiveAnimalMarker(Vec2 At, string Name, string Group, bool? Female, double Speed, ulong Character, double Height, EspTone Tone)
{
    public bool Predator => PredatorGuard.PredatorGroups.Contains(Group);
}

/// <summary>The live animal groups that hunt: drawn ringed and called out as threats.</summary>
public static class PredatorGuard
{
    public static readonly IReadOnlySet<string> PredatorGroups = new HashSet<string> { "bears", "cats", "wolves" };
}
