namespace Deadeye.ViewModels;

/// <summary>One entry of a picker list; the label is what the player sees.</summary>
public sealed record Option(string Label, object Value)
{
    /// <summary>
    /// Controls that show an item through ToString display the label, not the value.
    /// </summary>
    public override string ToString() => Label;
}
