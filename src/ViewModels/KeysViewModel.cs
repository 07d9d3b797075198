using Deadeye.Core;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>One key box on Settings › Keys: what the key runs and the chord bound to it (kept in the settings).</summary>
public sealed class KeyRow(string id, string name, Action run, Dictionary<string, string> keys, Func<bool>? isOn = null) : ObservableObject
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    internal Action Run { get; } = run;
    internal bool IsOn => isOn?.Invoke() ?? false;

    /// <summary>"Layer+Ctrl+F5" as the key box writes it; empty for none.</summary>
    public string Chord
    {
        get => keys.GetValueOrDefault(Id, "");
        set
        {
            if (string.IsNullOrEmpty(value)) keys.Remove(Id);
            else keys[Id] = value;
            OnPropertyChanged();
        }
    }
}

/// <summary>
/// The keys: one for each control of the Controls and Live pages, the overlay key, listening for a
/// request and All off; the hook hands every press here. All off turns every control off and
/// remembers them; pressed again (Restore) it turns them back on.
/// </summary>
public sealed class KeysViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly IReadOnlyList<ControlRow> _controls;
    private readonly Action<Action> _onUi;
    private List<ControlRow>? _wereOn;

    public KeysViewModel(AppSettings settings, IReadOnlyList<ControlRow> controls,
        IEnumerable<(string Id, string Name, Action Run)> more, Action<Action> onUi)
    {
        _settings = settings;
        _controls = controls;
        _onUi = onUi;
        AllOffCommand = new RelayCommand(AllOff);
        Rows = [.. controls.Select(c => new KeyRow(c.Id, c.Name, () => c.Command.Execute(null), settings.Keys, () => c.IsOn)),
            .. more.Select(m => new KeyRow(m.Id, m.Name, m.Run, settings.Keys)),
            new KeyRow("all-off", "All off / Restore", AllOff, settings.Keys)];
        KeyboardHook.LayerVk = HotkeyChord.TryParse(settings.LayerKey)?.Vk ?? 0;
    }

    public IReadOnlyList<KeyRow> Rows { get; }

    /// <summary>The key held for the second layer.</summary>
    public string LayerKey
    {
        get => _settings.LayerKey;
        set
        {
            _settings.LayerKey = value;
            KeyboardHook.LayerVk = HotkeyChord.TryParse(value)?.Vk ?? 0;
            OnPropertyChanged();
        }
    }

    public RelayCommand AllOffCommand { get; }

    public string AllOffLabel => _wereOn is null ? "All off" : "Restore";

    /// <summary>Runs the control bound to the press; false when no key is bound to it.</summary>
    public bool Handle(KeyPress press)
    {
        var row = Rows.FirstOrDefault(r => HotkeyChord.TryParse(r.Chord)?.Matches(press) == true);
        if (row is null) return false;
        // The hook must answer at once: the control runs after it.
        _onUi(row.Run);
        return true;
    }

    public void AllOff()
    {
        if (_wereOn is null)
        {
            _wereOn = [.. _controls.Where(c => c.IsOn)];
            foreach (var c in _wereOn) c.IsOn = false;
        }
        else
        {
            foreach (var c in _wereOn) c.IsOn = true;
            _wereOn = null;
        }
        OnPropertyChanged(nameof(AllOffLabel));
    }
}
