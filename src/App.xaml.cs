using System.Windows;
using Deadeye.Core;
using Deadeye.ViewModels;
using Deadeye.Views;

namespace Deadeye;

/// <summary>The start: loads the settings, reads the save and opens the main window on them.</summary>
public partial class App : Application
{
    private MainViewModel? _main;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _main = new MainViewModel(AppSettings.Load());
        MainWindow = new MainWindow { DataContext = _main };
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _main?.Dispose();
        base.OnExit(e);
    }
}
