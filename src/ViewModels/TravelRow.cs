namespace Deadeye.ViewModels;

/// <summary>One line of this session's travel history.</summary>
public sealed record TravelRow(string Text, bool IsNewest);
