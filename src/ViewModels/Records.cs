using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>
/// One save branch, as the Branches panel should describe it.
/// </summary>
public sealed record BranchRow(string Name, bool IsActive, bool IsMain, bool IsQueued,
    RelayCommand SwitchCommand, RelayCommand DeleteCommand)
{
    public string Label => IsMain ? "Main · your real animals" : Name;
    /// <summary>
    /// Active takes precedence over queued. A branch that is neither shows an empty state.
    /// </summary>
    public string State => IsActive ? "In your save" : IsQueued ? "Switching when the game restarts" : "";
}

/// <summary>An Expedition spawn bucket the player has queued up.</summary>
public sealed record SpawnGroup(SpeciesRef Species, int Count, int Males)
{
    public string Label => $"{Species.Name} · {Count} queued ({Males} male)";
    public override string ToString() => Label;
}

/// <summary>A species the selected herds could produce, and how many Great Ones it already has.</summary>
public sealed record GreatOneChoice(uint Hash, string Name, int Males, int GreatOnes, string RangeLabel)
{
    /// <summary>
    /// Exactly one gives "1 Great One", two gives "2 Great Ones". Zero omits the count. N0 groups
    /// thousands, e.g. "1,234 males".
    /// </summary>
    public string Label => GreatOnes > 0
        ? $"{Name} · {Males:N0} males · {GreatOnes} Great One{(GreatOnes == 1 ? "" : "s")} already"
        : $"{Name} · {Males:N0} males";

    public override string ToString() => Label;
}

/// <summary>One line of the Change Log's changed-fields detail view.</summary>
public sealed record CompareRow(string Field, string Before, string After, bool Changed);

/// <summary>A herd the player could build, and a way to render it as text.</summary>
public sealed record RecipeOption(HerdRecipe Recipe)
{
    public string Title => HerdRecipes.Title(Recipe);
    public override string ToString() => Title;
}

/// <summary>
/// One row of the plan: an animal, the change to it, and the include box.
/// </summary>
public sealed class PlanRow : ObservableObject
{
    private readonly Action _changed;
    /// <summary>
    /// New rows start included until the player unticks them.
    /// </summary>
    private bool _include = true;

    public PlanRow(AnimalRecord animal, AnimalEdit edit, string before, string after, Action changed)
    {
        Animal = animal;
        Edit = edit;
        Before = before;
        After = after;
        _changed = changed;
    }

    public AnimalRecord Animal { get; }
    public AnimalEdit Edit { get; }
    public string Before { get; }
    public string After { get; }
    public string Herd => Animal.Herd.Label;

    public bool Include
    {
        get => _include;
        set
        {
            // The owner's callback runs only when Set returns true.
            if (Set(ref _include, value)) _changed();
        }
    }
}

/// <summary>One session change, wrapped with its Undo command for the list.</summary>
public sealed class ChangeRow(ChangeEntry entry, Action<ChangeEntry> undo)
{
    public ChangeEntry Entry { get; } = entry;
    public string State => Entry.StateLabel;
    public ChangeState StateKind => Entry.State;
    public string Label => Entry.Label;
    public string Summary => Entry.Summary;
    public string When => Clock.Ago(Entry.WhenUtc);
    public bool CanUndo => Entry.CanUndo;
    /// <summary>
    /// Staged entries label the same command "Remove" instead of "Undo".
    /// </summary>
    public string UndoLabel => Entry.State == ChangeState.Staged ? "Remove" : "Undo";
    /// <summary>
    /// The command runs undo with the entry this row was built from. Its can-execute check rereads
    /// entry.CanUndo on every query, so it can change without the row being rebuilt.
    /// </summary>
    public RelayCommand UndoCommand { get; } = new(() => undo(entry), () => entry.CanUndo);
}
