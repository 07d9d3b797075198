using System.Collections.ObjectModel;
using System.Globalization;

using Deadeye.Core;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

// ── expandable tree: species → fur ────────────────────────────────

/// <summary>
/// One species and its furs. The rows are fixed; their labels update in place.
/// </summary>
public sealed class SpeciesOddsRow : ObservableObject
{
    private readonly OddsViewModel _owner;
    private bool _expanded;
    private string _rare = "";
    private string _veryRare = "";

    public AnimalType Type { get; }
    public string Name => Type.DisplayName;
    public bool OnReserve { get; }
    /// <summary>True when the species has a Great One fur.</summary>
    public bool HasGreatOne => Type.Furs.Any(f => f.GreatOne);
    public ObservableCollection<FurOddsRow> Furs { get; } = new();

    public bool IsExpanded
    {
        get => _expanded;
        set => Set(ref _expanded, value);
    }

    /// <summary>
    /// Chance of a rare fur on a single roll.
    /// </summary>
    public string RareLabel
    {
        get => _rare;
        private set => Set(ref _rare, value);
    }

    /// <summary>Chance of a very rare fur on a single roll.</summary>
    public string VeryRareLabel
    {
        get => _veryRare;
        private set => Set(ref _veryRare, value);
    }

    /// <summary>
    /// Rows are built once, non-Great Ones first, then rarest first, then by name; later changes
    /// only refresh their labels.
    /// </summary>
    internal SpeciesOddsRow(OddsViewModel owner, AnimalType t, bool onReserve)
    {
        _owner = owner;
        Type = t;
        OnReserve = onReserve;

        // Furs with no weight have no odds.
        var furs = t.Furs.Where(f => f.Weight > 0)
            .OrderBy(f => f.GreatOne).ThenByDescending(f => f.Rarity).ThenBy(f => f.Name).ToList();

        // Furs sharing a name, sex and Great One flag would be indistinguishable.
        // Number them in listing order so each row reads as its own fur.
        var groups = furs.GroupBy(f => (f.Name, f.Sex, f.GreatOne))
            .Where(g => g.Count() > 1)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var f in furs)
        {
            // The group lists come from the sorted list, so the numbers follow the order the rows
            // are shown in.
            var n = groups.TryGetValue((f.Name, f.Sex, f.GreatOne), out var g)
                ? $"{f.Name} {g.IndexOf(f) + 1}" : f.Name;
            Furs.Add(new FurOddsRow(owner, t, f, n));
        }
    }

    internal void Update(Dictionary<Fur, uint>? weights)
    {
        // The rare chances are taken for one sex only: male whenever the species has male furs,
        // otherwise female.
        var rareSex = Type.FursFor(FurSex.Male).Any() ? FurSex.Male : FurSex.Female;
        RareLabel = Arrow(OddsBuilder.ChanceOf(Type, FurRarity.Rare, rareSex, null),
                          OddsBuilder.ChanceOf(Type, FurRarity.Rare, rareSex, weights));
        VeryRareLabel = Arrow(OddsBuilder.ChanceOf(Type, FurRarity.VeryRare, rareSex, null),
                              OddsBuilder.ChanceOf(Type, FurRarity.VeryRare, rareSex, weights));
        // Null weights give the stock chances; the species labels and every fur row are refreshed
        // together.
        foreach (var f in Furs) f.Update(weights);
    }

    internal void ResetFurs()
    {
        foreach (var f in Furs) f.Reset();
    }

    /// <summary>
    /// The precision grows as the chance shrinks, so small chances keep digits: 0.0006 gives
    /// "0.06%" and 0.25 gives "25%". Zero or negative gives "0%".
    /// </summary>
    internal static string Pct(double v)
    {
        if (v <= 0) return "0%";
        var s = v < 0.001 ? "0.###" : v < 0.1 ? "0.##" : "0.#";
        return (v * 100).ToString(s, CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// The stock chance, and once a seed is applied, that chance with the seed —
    /// "0.61% → 0.65%". Unchanged, it is the stock chance alone.
    /// </summary>
    internal static string Arrow(double stock, double seeded) =>
        Math.Abs(stock - seeded) < 1e-9 ? Pct(stock) : $"{Pct(stock)} → {Pct(seeded)}";
}

/// <summary>One fur and its multiplier.</summary>
public sealed class FurOddsRow : ObservableObject
{
    private readonly OddsViewModel _owner;
    private readonly AnimalType _type;

    public Fur Fur { get; }

    /// <summary>The fur's display name; numbered when several share it.</summary>
    public string Name { get; }
    public string RarityLabel => Fur.GreatOne ? "Great One" : Fur.Rarity switch
    {
        FurRarity.VeryRare => "Very rare",
        FurRarity.Rare => "Rare",
        FurRarity.Uncommon => "Uncommon",
        _ => "Common",
    };
    /// <summary>
    /// This relies on the rarity order, so very rare furs count as rare too.
    /// </summary>
    public bool IsRare => Fur.Rarity >= FurRarity.Rare;
    private string _male = "", _female = "";

    /// <summary>Chance of this fur on a male, or "—" when it does not apply.</summary>
    public string MaleChance
    {
        get => _male;
        private set => Set(ref _male, value);
    }

    /// <summary>Chance of this fur on a female, or "—" when it does not apply.</summary>
    public string FemaleChance
    {
        get => _female;
        private set => Set(ref _female, value);
    }
    /// <summary>Log₁₀ of the multiplier, so a slider covers small and large
    /// multipliers alike.</summary>
    public double MultiplierLog
    {
        // The floor of 0.01 keeps a zero multiplier from giving negative infinity, so the slider
        // bottoms out at -2.
        get => Math.Log10(Math.Max(OddsBuilder.Multiplier(_owner.Profile, _type, Fur), 0.01));
        set
        {
            // Below 1× the multiplier keeps two decimals; from 1× up it is whole. So 10^-0.5
            // stores 0.32, and 10^0.5 stores 3.
            _owner.SetFurMultiplier(_type, Fur, Math.Round(Math.Pow(10, value), value < 0 ? 2 : 0));
            OnPropertiesChanged(nameof(MultiplierLog), nameof(MultiplierLabel), nameof(IsCustom));
        }
    }
    public string MultiplierLabel => OddsViewModel.Times(OddsBuilder.Multiplier(_owner.Profile, _type, Fur));
    /// <summary>
    /// True only when the profile holds an entry for this fur under this species.
    /// </summary>
    public bool IsCustom => _owner.Profile.Furs.TryGetValue(_type.Key, out var m) && m.ContainsKey(Fur.Key);

    internal FurOddsRow(OddsViewModel owner, AnimalType t, Fur f, string name)
    {
        _owner = owner;
        _type = t;
        Fur = f;
        Name = name;
    }

    internal void Update(Dictionary<Fur, uint>? weights)
    {
        // A Great One shows "Great Ones" in the male column and nothing in the female one.
        MaleChance = Fur.GreatOne ? "Great Ones"
            : Fur.AppliesTo(FurSex.Male) ? SpeciesOddsRow.Arrow(OddsBuilder.Chance(_type, Fur, FurSex.Male, null), OddsBuilder.Chance(_type, Fur, FurSex.Male, weights)) : "—";
        FemaleChance = Fur.GreatOne ? ""
            : Fur.AppliesTo(FurSex.Female) ? SpeciesOddsRow.Arrow(OddsBuilder.Chance(_type, Fur, FurSex.Female, null), OddsBuilder.Chance(_type, Fur, FurSex.Female, weights)) : "—";
        OnPropertiesChanged(nameof(MultiplierLog), nameof(MultiplierLabel), nameof(IsCustom));
    }

    /// <summary>
    /// The multiplier is read from the profile, so raising the change events is enough to show a
    /// reset.
    /// </summary>
    internal void Reset() => OnPropertiesChanged(nameof(MultiplierLog), nameof(MultiplierLabel), nameof(IsCustom));
}
