using System.Windows;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>The pages whose view models use WPF types; the tests leave this file out.</summary>
public sealed partial class MainViewModel
{
    public UpdateViewModel Updates { get; } = new();

    private CoopViewModel? _coop;

    /// <summary>Made on first use, once the session's reserve is known.</summary>
    public CoopViewModel Coop => _coop ??= new(LoadCoopPresets(), Clipboard.SetText, Session?.ReserveName);

    // Until the live link is there, the range starts from its own default setup and sends it nowhere.
    public PracticeRangeViewModel PracticeRange { get; } = new(() => new BallisticSetup(820, 100, true, true), _ => { });

    private ChangerViewModel? _changer;
    private bool _changerShown;

    /// <summary>Made on first use when there is a save; null without one. Its messages go to the status line.</summary>
    public ChangerViewModel? Changer
    {
        get
        {
            if (_changer is not null || Session is null) return _changer;
            _changer = new(Session, Settings);
            _changer.Notify += m => Status = m;
            return _changer;
        }
    }

    /// <summary>Whether the Changer's tab is the one showing.</summary>
    public bool ChangerShown
    {
        get => _changerShown;
        set => Set(ref _changerShown, value);
    }

    /// <summary>The map's "Change herds near here": the Changer's herds around that point, on its tab.</summary>
    public RelayCommand ChangeHerdsHereCommand => _changeHerdsHere ??= new(p =>
    {
        if (p is not Vec2 at || Changer is not { } changer) return;
        changer.SetArea(at);
        ChangerShown = true;
    }, _ => Session is not null);
    private RelayCommand? _changeHerdsHere;

    private static CoopPresetStore LoadCoopPresets()
    {
        var store = new CoopPresetStore(AppPaths.CoopPresets);
        store.Load();
        return store;
    }
}
