using System.Text.RegularExpressions;

namespace Deadeye.ViewModels;

/// <summary>
/// A request, typed or heard, as the steps to carry out: the phrases VoiceCommands listens for ("bring 3 moose",
/// "take me to the nearest bear", "turn on tracers", "noon", "hunt a moose", "track the nearest bear", "show only
/// moose", "everything off", "go back"), several joined by "and", "then" or commas. A part that is none of them is a
/// NotUnderstood step.
/// </summary>
public static class AskSteps
{
    static readonly Dictionary<string, int> Counts = new()
    {
        ["a"] = 1, ["an"] = 1, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5, ["six"] = 6,
    };

    /// <summary>The hour each of VoiceCommands' time words sets the clock to.</summary>
    static readonly Dictionary<string, double> Times = new()
    {
        ["midnight"] = 0, ["dawn"] = 5, ["sunrise"] = 6, ["morning"] = 8, ["noon"] = 12, ["midday"] = 12,
        ["afternoon"] = 15, ["sunset"] = 18, ["dusk"] = 19, ["evening"] = 20, ["night"] = 22,
    };

    /// <summary>VoiceCommands' phrases that stand alone: a hunt of the nearest animal, the radar showing every animal.</summary>
    static readonly Dictionary<string, AskKind> Alone = new()
    {
        ["hunt"] = AskKind.Hunt, ["show everything"] = AskKind.Show, ["everything off"] = AskKind.AllOff,
        ["back"] = AskKind.Back, ["go back"] = AskKind.Back,
    };

    /// <param name="controls">The controls a request can turn on or off, by id and name.</param>
    /// <param name="species">The species names a request can ask for.</param>
    public static IReadOnlyList<AskStep> Parse(string text, IReadOnlyList<(string Id, string Name)> controls, IReadOnlyList<string> species)
    {
        var steps = new List<AskStep>();
        foreach (var part in Regex.Split(text.ToLowerInvariant(), @",|;|\bthen\b|\band\b").Select(Norm).Where(p => p.Length > 0))
        {
            // "turn on the esp and god mode": a bare control after an on or off takes the same.
            var last = steps.LastOrDefault()?.Kind;
            steps.Add(One(part, controls, species, last is AskKind.TurnOn or AskKind.TurnOff ? last : null));
        }
        return steps;
    }

    static AskStep One(string said, IReadOnlyList<(string Id, string Name)> controls, IReadOnlyList<string> species, AskKind? onOff)
    {
        if (After(said, "bring me", "bring", "call", "summon") is { } bring)
        {
            var first = bring.Split(' ')[0];
            int count = Counts.TryGetValue(first, out var n) ? n : int.TryParse(first, out n) && n > 0 ? n : 0;
            if (Species(count > 0 ? After(bring, first) ?? "" : bring, species) is { } s)
                return new(AskKind.Bring, said, Species: s, Count: Math.Max(1, count));
        }
        if (After(said, "take me to", "go to", "teleport me to", "find") is { } go
            && Species(Skip(Skip(go, "the", "a"), "nearest", "closest"), species) is { } nearest)
            return new(AskKind.GoToNearest, said, Species: nearest);
        if (After(said, "turn on", "switch on", "enable") is { } on && Control(Skip(on, "the", "my"), controls) is { } onId)
            return new(AskKind.TurnOn, said, onId);
        if (After(said, "turn off", "switch off", "disable") is { } off && Control(Skip(off, "the", "my"), controls) is { } offId)
            return new(AskKind.TurnOff, said, offId);
        foreach (var (end, kind) in new[] { (" on", AskKind.TurnOn), (" off", AskKind.TurnOff) })
            if (said.EndsWith(end) && Control(said[..^end.Length], controls) is { } id) return new(kind, said, id);
        if (onOff is { } same && Control(Skip(said, "the", "my"), controls) is { } sameId)
            return new(same, said, sameId);
        if (Times.TryGetValue(Skip(said, "make it", "set the time to", "time"), out var hours))
            return new(AskKind.SetClock, said, Hours: hours);
        if (Alone.TryGetValue(said, out var alone))
            return new(alone, said);
        if (After(said, "hunt", "kill", "shoot") is { } hunt
            && Species(Skip(hunt.EndsWith(" for me") ? hunt[..^" for me".Length] : hunt, "a", "an", "the"), species) is { } prey)
            return new(AskKind.Hunt, said, Species: prey);
        if (After(said, "track") is { } track && Species(Skip(Skip(track, "the", "a"), "nearest"), species) is { } tracked)
            return new(AskKind.Track, said, Species: tracked);
        if (After(said, "show only", "show me only", "only show", "show") is { } show && Species(show, species) is { } shown)
            return new(AskKind.Show, said, Species: shown);
        return new(AskKind.NotUnderstood, said);
    }

    /// <summary>The words after the first of <paramref name="leads"/> the text starts with; null when it starts with none.</summary>
    static string? After(string text, params string[] leads) =>
        leads.FirstOrDefault(l => text.StartsWith(l + " ", StringComparison.Ordinal)) is { } lead ? text[(lead.Length + 1)..] : null;

    static string Skip(string text, params string[] leads) => After(text, leads) ?? text;

    /// <summary>The species so named, else the first whose name holds every word said ("bear" for "Brown Bear"), a
    /// plural "s" let go; null for none.</summary>
    static string? Species(string said, IReadOnlyList<string> species)
    {
        if (said.Length == 0) return null;
        var words = said.Split(' ');
        bool Holds(string name)
        {
            var own = Norm(name).Split(' ');
            return words.All(w => own.Contains(w) || (w.EndsWith('s') && own.Contains(w[..^1])));
        }
        return species.FirstOrDefault(s => Norm(s) == said) ?? species.FirstOrDefault(Holds);
    }

    static string? Control(string said, IReadOnlyList<(string Id, string Name)> controls) =>
        controls.FirstOrDefault(c => Norm(c.Name) == said || Norm(c.Id) == said).Id;

    /// <summary>Lower case, words of letters and digits with single spaces between them.</summary>
    static string Norm(string s) =>
        string.Join(' ', new string(s.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
