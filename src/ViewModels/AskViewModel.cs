using Deadeye.Core;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>
/// "Ask Deadeye": a request typed into the box or said after the layer key + 9 (<see cref="ListenAsync"/>) becomes
/// AskSteps, each carried out by the pages' own commands; what wasn't understood is said so.
/// </summary>
public sealed class AskViewModel : ObservableObject
{
    private readonly Func<IReadOnlyList<string>> _species;
    private readonly Action<string, int> _bring;
    private readonly Action<string> _goToNearest;
    private readonly Action<double> _setClock;
    private string _text = "";

    /// <param name="species">The species names a request can ask for.</param>
    /// <param name="bring">Calls in that many animals of a species.</param>
    /// <param name="goToNearest">Takes the hunter to the nearest animal of a species.</param>
    /// <param name="setClock">Sets the game's clock to that hour and holds it.</param>
    public AskViewModel(Func<IReadOnlyList<string>> species, Action<string, int> bring, Action<string> goToNearest, Action<double> setClock)
    {
        _species = species;
        _bring = bring;
        _goToNearest = goToNearest;
        _setClock = setClock;
        AskCommand = new RelayCommand(() =>
        {
            Ask(Text);
            Text = "";
        }, () => Text.Trim().Length > 0);
    }

    /// <summary>Raised with what to tell the player.</summary>
    public event Action<string>? Notify;

    /// <summary>The controls a request can turn on or off, by id and name, and what turns one on (true) or off.</summary>
    public IReadOnlyList<(string Id, string Name)> Controls { get; set; } = [];
    public Action<string, bool>? SetControl { get; set; }

    /// <summary>The AI hunter on a species (null: the nearest animal), the Guide on the nearest of a species, the
    /// radar's Show filter (null: every animal), and the Live page's Back.</summary>
    public Action<string?>? Hunt { get; set; }
    public Action<string>? Track { get; set; }
    public Action<string?>? Show { get; set; }
    public Action? Back { get; set; }

    /// <summary>The typed request.</summary>
    public string Text
    {
        get => _text;
        set { if (Set(ref _text, value ?? "")) AskCommand.Refresh(); }
    }

    public RelayCommand AskCommand { get; }

    /// <summary>Why requests can't be said aloud; null when they can.</summary>
    public string? VoiceUnavailable => VoiceCommands.Unavailable;

    /// <summary>Carries out each step of the request in turn.</summary>
    public void Ask(string text)
    {
        foreach (var step in AskSteps.Parse(text, Controls, _species()))
        {
            switch (step.Kind)
            {
                case AskKind.TurnOn or AskKind.TurnOff: SetControl?.Invoke(step.ControlId!, step.Kind == AskKind.TurnOn); break;
                case AskKind.Bring: _bring(step.Species!, step.Count); break;
                case AskKind.GoToNearest: _goToNearest(step.Species!); break;
                case AskKind.SetClock: _setClock(step.Hours); break;
                case AskKind.Hunt: Hunt?.Invoke(step.Species); break;
                case AskKind.Track: Track?.Invoke(step.Species!); break;
                case AskKind.Show:
                    Show?.Invoke(step.Species);
                    Notify?.Invoke(step.Species is { } shown ? $"The radar shows only {shown}" : "The radar shows every animal");
                    break;
                case AskKind.AllOff:
                    foreach (var (id, _) in Controls) SetControl?.Invoke(id, false);
                    Notify?.Invoke("Every control is off");
                    break;
                case AskKind.Back: Back?.Invoke(); break;
                default: Notify?.Invoke($"Deadeye didn't understand \"{step.Said}\""); break;
            }
        }
    }

    /// <summary>Listens for one request from the microphone (the layer key + 9) and carries it out.</summary>
    public async Task ListenAsync()
    {
        if (VoiceUnavailable is { } why) { Notify?.Invoke(why); return; }
        Notify?.Invoke("Listening…");
        try
        {
            if (await VoiceCommands.ListenOnceAsync(_species(), Controls.Select(c => c.Name).ToList()) is { } heard) Ask(heard);
            else Notify?.Invoke("Nothing was heard");
        }
        catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException)
        {
            Notify?.Invoke("Listening failed: " + e.Message);
        }
    }
}
