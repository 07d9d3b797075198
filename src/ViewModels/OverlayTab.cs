namespace Deadeye.ViewModels;

/// <summary>The overlay panel's tabs (OverlayViewModel.CurrentTab): the quick panel, and what the Spotter and the
/// watches said.</summary>
public enum OverlayTab { Quick, Spotter }
