namespace Deadeye.ViewModels;

/// <summary>One run of the tracker.</summary>
public sealed record TrackRow(string File, string When, string Summary, bool IsCurrent);
