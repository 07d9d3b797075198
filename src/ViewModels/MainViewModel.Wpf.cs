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

    private static CoopPresetStore LoadCoopPresets()
    {
        var store = new CoopPresetStore(AppPaths.CoopPresets);
        store.Load();
        return store;
    }
}
