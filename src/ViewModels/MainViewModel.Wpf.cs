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
    private OddsViewModel? _odds;

    /// <summary>Made on first use, once the session's reserve is known.</summary>
    public CoopViewModel Coop => _coop ??= new(LoadCoopPresets(), Clipboard.SetText, Session?.ReserveName);

    /// <summary>Made on first use; null without a session, whose reserve picks the species rows.</summary>
    public OddsViewModel? Odds => Session is null ? null : _odds ??= new(Session, Clipboard.SetText);

    // Until the live link is there, the range starts from its own default setup and sends it nowhere.
    public PracticeRangeViewModel PracticeRange { get; } = new(() => new BallisticSetup(820, 100, true, true), _ => { });

    /// <summary>The Grind page; null without a session.</summary>
    public GrindViewModel? Grind { get; private set; }

    // Records the history once at the start (the page does it again on each rescan). A nickname the
    // page saves is stamped on the session's snapshot, so the map shows it.
    partial void StartPages(HuntSession session)
    {
        Grind = new GrindViewModel(session, () => Names, names =>
        {
            Names = names;
            names.Annotate(session.Snapshot);
        });
        _ = Grind.RefreshAsync();
        Changer = new(session, Settings);
        Changer.Notify += m => Status = m;
    }

    /// <summary>The Changer page; null without a session. Its messages go to the status line.</summary>
    public ChangerViewModel? Changer { get; private set; }

    private bool _changerShown;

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

    public CustomizeViewModel Customize { get; } = new(copyToClipboard: Clipboard.SetText);
}
