using Deadeye.Core;

namespace Deadeye.ViewModels;

/// <summary>One live control on the Controls page, named by a stable id ("tornado", "gravity-grab"): one that is on
/// or off, or a one-shot action (<see cref="IsAction"/>).</summary>
public sealed class ControlRow : ObservableObject
{
    private readonly Func<bool, bool>? _turn;
    private bool _isOn;

    /// <summary>A control turned on and off by <paramref name="turn"/>, which says whether it is on after.</summary>
    public ControlRow(string id, string name, Func<bool, bool> turn)
    {
        (Id, Name, _turn) = (id, name, turn);
        Command = new RelayCommand(() => IsOn = !IsOn);
    }

    /// <summary>A one-shot action.</summary>
    public ControlRow(string id, string name, Action run)
    {
        (Id, Name) = (id, name);
        Command = new RelayCommand(run);
    }

    public string Id { get; }
    public string Name { get; }
    public bool IsAction => _turn is null;

    /// <summary>Whether the control runs. Setting it starts or stops it; one that can't start stays off.</summary>
    public bool IsOn
    {
        get => _isOn;
        set
        {
            if (_turn is null || value == _isOn) return;
            _isOn = _turn(value);
            // Raised even when it stayed off, so a ticked box goes back.
            OnPropertyChanged();
        }
    }

    /// <summary>Turns the control on or off, or runs the action.</summary>
    public RelayCommand Command { get; }

    /// <summary>The control stopped by itself: a show done, a ride over, the game gone.</summary>
    internal void Stopped()
    {
        if (!_isOn) return;
        _isOn = false;
        OnPropertyChanged(nameof(IsOn));
    }
}
