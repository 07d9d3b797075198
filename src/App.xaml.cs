using System.Windows;
using Deadeye.Core;
using Deadeye.ViewModels;
using Deadeye.Views;

namespace Deadeye;

/// <summary>The start: loads the settings and opens the main window on them.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var main = new MainViewModel(AppSettings.Load());
        MainWindow = new MainWindow { DataContext = main };
        MainWindow.Show();
    }
}
