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

    private PracticeRangeViewModel? _range;

    /// <summary>The range reads the live aids' setup and hands its own to them.</summary>
    public PracticeRangeViewModel PracticeRange => _range ??= new(() => Live.Setup, s => Live.Setup = s);

    private static CoopPresetStore LoadCoopPresets()
    {
        var store = new CoopPresetStore(AppPaths.CoopPresets);
        store.Load();
        return store;
    }
}
