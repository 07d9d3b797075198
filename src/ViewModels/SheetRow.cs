namespace Deadeye.ViewModels;

/// <summary>One row of the quick panel: what the key is bound to and what it does.</summary>
public sealed record SheetRow(string Key, string What, bool IsOn = false);
