namespace Deadeye.ViewModels;

/// <summary>Where the Updates section is (UpdateViewModel.Phase).</summary>
public enum UpdatePhase
{
    Off,
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Ready,
    Installing,
    Failed,
}
