namespace Deadeye.Interop;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// The feed window's IO, backed by LiveGame.
///
/// Animals: every animal outside the "birds" group.
///
/// Hurt: WoundHurt when this animal's wound was remembered recently, per
/// animal rather than by kind. Falls back to AnimalHurt when there is no
/// fresh wound, or when the wound gives no answer.
/// </summary>
public sealed class LiveHitWatchIo : IHitWatchIo
{
    private readonly LiveGame _game;
    private readonly Func<IReadOnlyList<LiveAnimal>> _animals;

    public LiveHitWatchIo(LiveGame live, Func<IReadOnlyList<LiveAnimal>> animals)
    { _game = live; _animals = animals; }

    /// <summary>
    /// The kind is title-cased in the invariant culture, e.g. "white_tailed_deer" becomes "White
    /// Tailed Deer"; the "birds" match is exact and case-sensitive.
    /// </summary>
    public IReadOnlyList<(ulong Character, string Name, Vec3 At)> Animals() =>
        _animals().Where(a => a.Group != "birds")
            .Select(a => (a.Character, System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(a.Kind.Replace('_', ' ')), a.Position))
            .ToList();

    // Wound ties stay remembered per character, each with a stamp so
    // entries for animals nobody is watching any more age out.
    private readonly Dictionary<ulong, (ulong Wound, long Stamp)> _wounds = new();

    /// <summary>
    /// None when there is nothing to measure; the animal's wound entry is
    /// then forgotten.
    /// </summary>
    public bool? Hurt(ulong character)
    {
        long now = Environment.TickCount64;
        // A remembered wound is used only within 3000 ms of being stored, and reading it does not
        // renew the stamp, so after 3 s the wound is looked up again; a null from WoundHurt falls
        // through to AnimalHurt.
        if (_wounds.TryGetValue(character, out var known) && now - known.Stamp < 3000)
            if (_game.WoundHurt(known.Wound) is { } fast) return fast;
        if (_game.AnimalHurt(character) is not { } hurt) { _wounds.Remove(character); return null; }
        _wounds[character] = (_game.WoundOf(character), now);
        // Old entries are pruned only once the map passes 600, and only those unseen for over 30 s
        // go, so the count can stay above 600.
        if (_wounds.Count > 600)
            foreach (var h in _wounds.Where(kv => now - kv.Value.Stamp > 30000).Select(kv => kv.Key).ToList())
                _wounds.Remove(h);
        return hurt;
    }

    public Vec3? Me() => _game.PlayerPosition();
}
