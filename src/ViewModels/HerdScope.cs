namespace Deadeye.ViewModels;

/// <summary>Which animals a herd plan covers (ChangerViewModel.Scope).</summary>
public enum HerdScope { Herd, Species, Zone, Area, Reserve }
