using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>The pages whose view models use WPF types; the tests leave this file out.</summary>
public sealed partial class MainViewModel
{
    // Until the live link is there, the range starts from its own default setup and sends it nowhere.
    public PracticeRangeViewModel PracticeRange { get; } = new(() => new BallisticSetup(820, 100, true, true), _ => { });
}
