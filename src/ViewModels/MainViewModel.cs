using Deadeye.Core;

namespace Deadeye.ViewModels;

/// <summary>What the main window shows: one view model a page.</summary>
public sealed class MainViewModel : ObservableObject
{
    public MainViewModel(AppSettings settings)
    {
        Settings = settings;
    }

    public AppSettings Settings { get; }

    public HomeViewModel Home { get; } = new();
}
