using Deadeye.Core;

namespace Deadeye.ViewModels;

/// <summary>What the main window shows: one view model a page. Pages whose view models use WPF
/// types are made in MainViewModel.Wpf.cs, which the tests leave out.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    public MainViewModel(AppSettings settings)
    {
        Settings = settings;
    }

    public AppSettings Settings { get; }

    public HomeViewModel Home { get; } = new();
}
