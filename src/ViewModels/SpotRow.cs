/*
 * Wraps a saved spot as a list row whose commands each pass this row to a callback supplied by the
 * caller; edits to Name are reported back through the rename callback. Distance is fixed when the
 * row is built.
 */
using Deadeye.Core;
using Deadeye.Domain;

namespace Deadeye.ViewModels;

/// <summary>A destination — go, peek, rename inline, delete, select.</summary>
public sealed class SpotRow : ObservableObject
{
    private string _name;
    private readonly Action<SpotRow, string> _rename;

    public SpotRow(SavedSpot spot, string distance,
        Action<SpotRow> go, Action<SpotRow> peek, Action<SpotRow> delete,
        Action<SpotRow, string> rename, Action<SpotRow> select)
    {
        // Writing the field directly rather than Name means building the row never calls the
        // rename callback.
        Spot = spot; _name = spot.Name; Distance = distance;
        GoCommand = new RelayCommand(() => go(this));
        PeekCommand = new RelayCommand(() => peek(this));
        DeleteCommand = new RelayCommand(() => delete(this));
        SelectCommand = new RelayCommand(() => select(this));
        _rename = rename;
    }

    public SavedSpot Spot { get; internal set; }
    public string Distance { get; }

    public string Name
    {
        get => _name;
        // Null is stored as an empty string, and rename runs only when Set returns true.
        set { if (Set(ref _name, value ?? "")) _rename(this, _name); }
    }

    public RelayCommand GoCommand { get; }
    public RelayCommand PeekCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand SelectCommand { get; }
}
