using System.Windows;
using Chromefern.Update;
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
        var settings = AppSettings.Load();
        var main = _main = new MainViewModel(settings);
        MainWindow = new MainWindow { DataContext = main };
        MainWindow.Show();
        // The overlay shows itself over the game while it runs.
        new OverlayWindow { DataContext = main.Overlay };
        StartUpdates(main.Updates, settings);
    }

    /// <summary>Hands the Updates section its client, settings, their save and the install; with
    /// InstallOnStart, an update downloaded on an earlier run installs now.</summary>
    private void StartUpdates(UpdateViewModel updates, AppSettings settings)
    {
        if (!Uri.TryCreate(settings.UpdateFeed, UriKind.Absolute, out var feed))
        {
            Log.Warn("Updates: no feed address in settings.json");
            return;
        }
        updates.Attach(new UpdateClient(feed, AppUpdates.Current, AppPaths.Updates), settings.Updates, () => Save(settings), async update =>
        {
            var result = await AppUpdates.Install(update);
            if (result.Started) Shutdown();
            return result;
        });
        if (settings.Updates.InstallOnStart && updates.RestartCommand.CanExecute(null)) updates.RestartCommand.Execute(null);
    }

    private static void Save(AppSettings settings)
    {
        try { settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("settings.json not saved: " + ex.Message); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The apply bar's auto-apply and the trophy backup rules are kept with the settings.
        if (_main is not null) Save(_main.Settings);
        _main?.Updates.Dispose();
        _main?.Dispose();
        base.OnExit(e);
    }
}
