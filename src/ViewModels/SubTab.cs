using Deadeye.Core;

namespace Deadeye.ViewModels;

/// <summary>
/// One entry in the sub-menu: a label and the tab it selects.
/// </summary>
public sealed class SubTab : ObservableObject
{
    private readonly OverlayViewModel _owner;
    internal SubTab(OverlayViewModel owner, string label, OverlayTab tab)
    {
        _owner = owner;
        Label = label;
        Tab = tab;
    }
    public string Label { get; }
    public OverlayTab Tab { get; }
    public bool IsSelected
    {
        get => _owner.CurrentTab == Tab;
        // Clearing is ignored; the selection moves only when another entry is set.
        set { if (value) _owner.CurrentTab = Tab; }
    }
    /// <summary>
    /// The tab can change elsewhere, so the owner calls this to update the highlight.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(nameof(IsSelected));
}
