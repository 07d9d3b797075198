namespace Deadeye.ViewModels;

using System.Windows.Threading;
using Deadeye.Core;

/// <summary>The card over the game telling you that reviewed edits are waiting to be written, and
/// how many. With <c>AutoApplyEdits</c> it counts down toward the restart on its own; without it it
/// sits there until you apply or close the game. Either way it goes away once everything is out.</summary>
public sealed class ApplyBarViewModel : ObservableObject
{
    public event Action? RestartRequested;

    private readonly AppSettings _settings;
    private readonly DispatcherTimer _timer;
    private int _left, _pending;
    private bool _visible, _counting, _restarting;
    private string _text = "";

    public ApplyBarViewModel(AppSettings settings, int pendingAtStart)
    {
        _settings = settings;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        ApplyNowCommand = new RelayCommand(ApplyNow, () => _pending > 0 && !_restarting);
        LaterCommand = new RelayCommand(Later, () => _counting);
        // Passing false means edits already queued at launch never start a countdown, even with
        // auto-apply on.
        Update(pendingAtStart, false);
    }

    public RelayCommand ApplyNowCommand { get; }
    public RelayCommand LaterCommand { get; }

    public bool IsVisible { get => _visible; private set => Set(ref _visible, value); }
    public bool IsCounting { get => _counting; private set { if (Set(ref _counting, value)) LaterCommand.Refresh(); } }
    public bool IsRestarting { get => _restarting; private set { if (Set(ref _restarting, value)) ApplyNowCommand.Refresh(); } }
    public string Text { get => _text; private set => Set(ref _text, value); }

    /// <summary>How much of the countdown is left, 1 to 0, for the bar.</summary>
    public double Remaining => _counting ? (double)_left / Delay : 0;
    public int PendingCount => _pending;

    /// <summary>
    /// Out-of-range settings are pulled in: 2 becomes 5 seconds, 600 becomes 300.
    /// </summary>
    private int Delay => Math.Clamp(_settings.AutoApplyDelaySeconds, 5, 300);

    /// <summary>The toggle in its drop-down. Turning it off while counting stops a restart that was
    /// already scheduled; the edits stay queued either way.</summary>
    public bool AutoApply
    {
        get => _settings.AutoApplyEdits;
        set
        {
            if (_settings.AutoApplyEdits == value) return;
            _settings.AutoApplyEdits = value;
            // Turning it on does not start a count; the next changed update does.
            if (!value) Stop();
            OnPropertyChanged();
            Refresh();
        }
    }

    /// <summary>Called when the count of pending edits changes. A change restarts the countdown, so
    /// editing several things in a row applies them all together rather than stopping on the first.</summary>
    public void Update(int pending, bool changed)
    {
        _pending = pending;
        ApplyNowCommand.Refresh();

        // Once a relaunch is under way the card stays up at zero pending, keeping the restarting
        // text.
        if (pending == 0 && !_restarting)
        {
            Stop();
            IsVisible = false;
            return;
        }

        IsVisible = true;
        // Restarting the count while a relaunch is waiting on it would restart the restart.
        if (changed && _settings.AutoApplyEdits && !_restarting)
        {
            _left = Delay;
            IsCounting = true;
            _timer.Start();
        }

        Refresh();
    }

    /// <summary>The relaunch ran out of time. Say the edits only land when the game is closed by hand,
    /// which is true, rather than spinning.</summary>
    public void Abandoned(string message)
    {
        IsRestarting = false;
        Stop();
        IsVisible = _pending > 0;
        // Set after Stop, which does not call Refresh, so the message stays until the next update.
        Text = message;
    }

    /// <summary>The game is back (or was never running) and the edits are written: the restart is
    /// over, and the card shows what is still waiting, if anything.</summary>
    public void Restarted()
    {
        IsRestarting = false;
        Update(_pending, false);
    }

    private void Tick()
    {
        _left--;
        // With a delay of 5 the restart fires on the fifth tick, about five seconds after the
        // count began.
        if (_left <= 0)
        {
            ApplyNow();
            return;
        }
        Refresh();
    }

    private void ApplyNow()
    {
        // The timer calls this directly, bypassing the command's guard, so the check is repeated
        // here.
        if (_pending == 0 || _restarting) return;
        Stop();
        IsRestarting = true;
        IsVisible = true;
        Refresh();
        RestartRequested?.Invoke();
    }

    /// <summary>Declining just stops the countdown; the edits stay queued and are written on the next
    /// restart or when the game closes.</summary>
    private void Later()
    {
        Stop();
        Refresh();
    }

    private void Stop()
    {
        _timer.Stop();
        IsCounting = false;
        OnPropertyChanged(nameof(Remaining));
    }

    private void Refresh()
    {
        // 1 gives "1 change"; 1200 gives "1,200 changes", grouped by the current culture.
        var n = $"{_pending:N0} change{(_pending == 1 ? "" : "s")}";
        if (_restarting)
            Text = "Saving and closing the game to write " + n + ". It starts again by itself.";
        else if (_counting)
            Text = $"Restarting the game in {_left} s to apply {n}.";
        else
            Text = n + " waiting. Written when the game closes, or press Apply now.";
        OnPropertiesChanged(nameof(Remaining), nameof(PendingCount));
    }
}
