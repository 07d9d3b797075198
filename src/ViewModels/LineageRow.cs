namespace Deadeye.ViewModels;

/// <summary>One line of an animal's lineage log.</summary>
public sealed record LineageRow(string When, string What, bool IsCurrent);
