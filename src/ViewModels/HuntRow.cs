using Deadeye.Core;

namespace Deadeye.ViewModels;

/// <summary>A point in this session's history you can go back to.</summary>
public sealed record HuntRow(string Text, string GoName, RelayCommand Go);
