using System.Windows.Media;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;

namespace Deadeye.ViewModels;

/// <summary>A weapon or ATV in the browser, with its thumbnail and whether it is edited or applied.</summary>
public sealed class SkinItemRow : ObservableObject
{
    public SkinItemRow(SkinItem item) => Item = item;

    public SkinItem Item { get; }
    public string Name => Item.Name;
    public string Category => Item.Category;

    /// <summary>"Edited", "Applied" or empty.</summary>
    public string State
    {
        get => _state;
        set => Set(ref _state, value);
    }
    private string _state = "";

    public ImageSource? Thumb
    {
        get => _thumb;
        set => Set(ref _thumb, value);
    }
    private ImageSource? _thumb;
}

/// <summary>A part card: the part, its index in the preview's part map, and what it wears.</summary>
public sealed class SkinPartRow : ObservableObject
{
    public SkinPartRow(SkinPartInfo info, int index)
    {
        Info = info;
        Index = index;
    }

    public SkinPartInfo Info { get; }
    public int Index { get; }

    public bool IsSelected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }
    private bool _selected;

    public Brush? Swatch
    {
        get => _swatch;
        set => Set(ref _swatch, value);
    }
    private Brush? _swatch;

    public string Summary
    {
        get => _summary;
        set => Set(ref _summary, value);
    }
    private string _summary = "";
}

/// <summary>One choice of a picker: a finish, pattern, effect or sheet.</summary>
public sealed class SkinOption : ObservableObject
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Hint { get; init; }
    public ImageSource? Image { get; init; }

    public bool IsSelected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }
    private bool _selected;
}

public sealed record SkinSwatch(string Hex, Brush Brush);

/// <summary>A preset in the list, with the inline rename.</summary>
public sealed class SkinPresetRow : ObservableObject
{
    private static readonly Brush Neutral = Frozen("#40808080");

    public SkinPresetRow(SkinPreset preset)
    {
        Preset = preset;
        _favorite = preset.Favorite;
        Swatches = [.. preset.Weapon.Values.Select(s => s.Color is { } c ? Frozen(c)
            : s.Pattern is { } p ? CustomizeViewModel.PatternSwatch(p) : Frozen(SkinBaker.DefaultColor(s.Finish)))];
    }

    public SkinPreset Preset { get; }
    public string Id => Preset.Id;
    public string Name => Preset.Name;
    public bool IsUser => !Preset.BuiltIn;
    public IReadOnlyList<Brush> Swatches { get; }

    public bool IsFavorite
    {
        get => _favorite;
        set => Set(ref _favorite, value);
    }
    private bool _favorite;

    public bool IsSelected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }
    private bool _selected;

    public bool IsRenaming
    {
        get => _renaming;
        set => Set(ref _renaming, value);
    }
    private bool _renaming;

    public string EditName
    {
        get => _editName;
        set => Set(ref _editName, value ?? "");
    }
    private string _editName = "";

    /// <summary>A frozen brush of a "#RRGGBB" or "#AARRGGBB" colour; null or unreadable gives the neutral one.</summary>
    public static Brush Frozen(string? hex)
    {
        if (hex is null) return Neutral;
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        catch (FormatException) { return Neutral; }
    }
}
