using Chromefern.Update;

namespace Deadeye.Core;

/// <summary>The user's settings, kept in settings.json under <see cref="AppPaths.Root"/>.</summary>
public sealed class AppSettings
{
    /// <summary>The save folder the user picked; null finds it on its own.</summary>
    public string? SaveFolder { get; set; }

    /// <summary>Close the game, write the queued changes and start it again by itself.</summary>
    public bool AutoApplyEdits { get; set; }

    /// <summary>Seconds the apply bar counts down (used clamped to 5-300).</summary>
    public int AutoApplyDelaySeconds { get; set; } = 30;

    /// <summary>Names the user gave unknown species, keyed by the hash as "XXXXXXXX".</summary>
    public Dictionary<string, string> SpeciesNames { get; set; } = new();

    /// <summary>Names the user gave unknown reserves, keyed by the decimal index.</summary>
    public Dictionary<string, string> ReserveNames { get; set; } = new();

    /// <summary>The update feed's address; empty leaves updates unset. By default the stand-in update
    /// server on this machine (stubs/update-server).</summary>
    public string UpdateFeed { get; set; } = "http://127.0.0.1:8642/feed.json";

    /// <summary>The Updates section's own settings: checks on or off, install on start, last check.</summary>
    public UpdateSettings Updates { get; set; } = new();

    /// <summary>Say the overlay Spotter's calls aloud.</summary>
    public bool SpeakSpotter { get; set; }

    /// <summary>The player's own choices: the trophy auto-backup.</summary>
    public PlayerSettings Player { get; set; } = new();

    /// <summary>The key held for the second layer.</summary>
    public string LayerKey { get; set; } = "CapsLock";

    /// <summary>Control id → the chord bound to it ("Layer+Ctrl+F5").</summary>
    public Dictionary<string, string> Keys { get; set; } = new() { ["overlay"] = "F8", ["all-off"] = "F9", ["listen"] = "Layer+D9" };

    public static AppSettings Load() => JsonFile.Load(AppPaths.Settings, () => new AppSettings()).Value;

    public void Save() => JsonFile.Save(AppPaths.Settings, this);
}
