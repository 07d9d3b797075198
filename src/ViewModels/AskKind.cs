namespace Deadeye.ViewModels;

/// <summary>What one step of a request does (AskStep.Kind): a control on or off, bring animals, go to the
/// nearest of a species, set the clock, hunt, track the nearest of a species, the radar's Show filter, every control
/// off, back; or what Deadeye didn't understand.</summary>
public enum AskKind { TurnOn, TurnOff, Bring, GoToNearest, SetClock, Hunt, Track, Show, AllOff, Back, NotUnderstood }
