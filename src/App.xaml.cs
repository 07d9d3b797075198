using System.Windows;
using Chromefern.Update;
using Deadeye.Controls;
using Deadeye.Core;
using Deadeye.Interop;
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
        // The overlay shows itself over the game while it runs; its quick panel lists the bound keys.
        main.Overlay.Keys = () => [.. main.Keys.Rows.Where(r => r.Chord.Length > 0)
            .Select(r => new SheetRow(KeyRecorder.Display(r.Chord, settings.LayerKey), r.Name, r.IsOn))];
        var overlay = new OverlayWindow { DataContext = main.Overlay };
        overlay.AllOff.DataContext = main.Keys;
        // Deadeye's keys work wherever the focus is; the key boxes learn of the layer key from the hook.
        KeyboardHook.Pressed = main.Keys.Handle;
        KeyboardHook.LayerChanged += KeyRecorder.LayerFromHook;
        KeyboardHook.Start();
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
        // The apply bar's auto-apply, the trophy backup rules and the keys are kept with the settings.
        KeyboardHook.Stop();
        if (_main is not null) Save(_main.Settings);
        _main?.Updates.Dispose();
        _main?.Dispose();
        base.OnExit(e);
    }
}
