using Deadeye.Core;

namespace Deadeye.ViewModels;

/// <summary>
/// One labelled value, in two columns. Both strings: the UI only formats, it never computes.
/// </summary>
public sealed record LabeledValue(string Label, string Value);

/// <summary>
/// A catalogue row with its code, current name and a hint, and the text the user types for it.
/// </summary>
public sealed class NameableItem : ObservableObject
{
    string _text = "";
    public NameableItem(string code, string current, string hint) { Code = code; Current = current; Hint = hint; }
    public string Code { get; }
    public string Current { get; }
    public string Hint { get; }
    /// <summary>
    /// Null is stored as "", so Text is never null.
    /// </summary>
    public string Text { get => _text; set => Set(ref _text, value ?? ""); }
    /// <summary>
    /// Current is returned so that list controls without a template show the current name.
    /// </summary>
    public override string ToString() => Current;
}
