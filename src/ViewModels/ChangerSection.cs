namespace Deadeye.ViewModels;

/// <summary>The Changer's sections (ChangerViewModel.Section): one animal, herds, Great Ones, this reserve, the staged changes.</summary>
public enum ChangerSection { Animal, Herd, GreatOne, Reserve, Changes }
