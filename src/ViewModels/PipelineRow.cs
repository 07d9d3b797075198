/*
 * Wraps an animal record as a list row, deriving display strings from it and binding a command
 * that hands that same record to the caller's selection callback.
 */
using Deadeye.Core;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

public sealed class PipelineRow
{
    public PipelineRow(AnimalRecord a, string window, Action<AnimalRecord> select)
    {
        Animal = a; Window = window;
        SelectCommand = new RelayCommand(() => select(a));
    }
    public AnimalRecord Animal { get; }
    public string Title => Animal.DisplayName;
    /// <summary>
    /// With Score 212.34 and ScorePct 0.87 this reads "212.3 · 87%"; a null ScorePct shows only the
    /// score, cut to one decimal.
    /// </summary>
    public string Score => Animal.ScorePct is { } p ? $"{Animal.Score:0.#} · {p * 100:0}%" : $"{Animal.Score:0.#}";
    public string Band => Animal.IsGreatOne ? "Great One" : Animal.MedalBand;
    public string Detail => Animal.Herd.Label + (Animal.Coat is { } c ? " · " + c : "")
                            + " · " + Animal.DistanceLabel;
    public string Window { get; }
    public RelayCommand SelectCommand { get; }
}
