/*
 * Drives an editor that restyles the textures of the game's weapons and ATVs. It loads a catalog
 * of items off the UI thread, filters the catalog into a browser list, and loads the selected
 * item's parts and texture sheets for the editor to bind to. Edits clone the current recipe into a
 * per-item draft, save an undo snapshot and schedule a debounced preview bake on a worker thread.
 * Version counters throw away results that a newer load or bake has replaced. Drafts stay local
 * until ApplyAsync hands them to the installer and reloads its manifest, which then defines what
 * counts as applied. Presets store styles by part role and can be carried across between the
 * weapon and ATV sides.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Deadeye.Controls;
using Deadeye.Core;
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.Interop;

namespace Deadeye.ViewModels;

public sealed class CustomizeViewModel : ObservableObject
{
    /// <summary>
    /// Most snapshots kept per item. PushUndo drops the oldest beyond this, so the 61st push
    /// discards the first one.
    /// </summary>
    private const int UndoLimit = 60;

    private readonly SkinPresetStore _store;
    private readonly string? _gameDir;
    private readonly Action<string>? _copy;
    private readonly string? _dropzone;
    private readonly string? _manifestPath;
    /// <summary>
    /// Debounces preview bakes: SchedulePreview restarts the timer, so a burst of edits less than
    /// 45 ms apart yields one bake after the burst stops.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _bakeTimer;
    private SkinCatalog? _catalog;
    private SkinInstaller? _installer;
    private SkinInstaller.Manifest _manifest = new();
    private SkinSubject? _subject;
    /// <summary>
    /// _loadVersion and _bakeVersion are generation counters. Each new subject load or bake
    /// increments one and captures the value, and an awaited result is dropped if the counter has
    /// moved on since.
    /// </summary>
    private int _loadVersion;
    private int _bakeVersion;
    private bool _visible;
    private bool _loading;
    private Task? _loadTask;
    private DateTime _lastPush;
    private string _lastPushField = "";
    private string? _problem;
    private string _loadStatus = "";
    private bool _showWeapons = true;
    private string _search = "";
    /// <summary>
    /// Per-item recipes not yet written to the game, keyed by item key. Wherever a draft is set,
    /// the code removes the entry again if it equals the applied recipe.
    /// </summary>
    private readonly Dictionary<string, SkinRecipe> _drafts = new();
    /// <summary>
    /// One stack of earlier recipes per item key, newest on top, so undo history follows each item
    /// separately as the selection changes.
    /// </summary>
    private readonly Dictionary<string, Stack<SkinRecipe>> _undo = new();
    /// <summary>
    /// The last selected row of each kind. It restores the selection when the category is switched,
    /// and it defines the weapon/ATV pair for MatchPairAsync and SavePreset.
    /// </summary>
    private readonly Dictionary<SkinKind, SkinItemRow> _pair = new();
    /// <summary>
    /// Every catalogued row. Items is the filtered view that Filter rebuilds from it.
    /// </summary>
    private List<SkinItemRow> _all = new();
    /// <summary>
    /// The unedited preview bitmap for each texture sheet of the current subject, indexed like
    /// Sets. BakeAll reuses these entries for sheets a recipe leaves alone.
    /// </summary>
    private BitmapSource[] _original = [];

    public ObservableCollection<SkinItemRow> Items { get; } = new();
    public ObservableCollection<SkinPartRow> Parts { get; } = new();
    public ObservableCollection<SkinOption> Sheets { get; } = new();

    /// <summary>
    /// Replaceable, so a host can supply a path without a dialog. Returns null when the dialog is
    /// cancelled, and both callers then do nothing.
    /// </summary>
    public Func<string, string?> PickOpenFile { get; set; } = title =>
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = "Pictures (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    };

    /// <summary>
    /// Same contract as PickOpenFile: given the suggested file name, it returns null on cancel.
    /// </summary>
    public Func<string, string?> PickSaveFile { get; set; } = name =>
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = name,
            Filter = "PNG picture (*.png)|*.png",
            DefaultExt = ".png",
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    };

    /// <summary>Whether the browser renders a thumbnail per item; hosts that
    /// don't show the browser can turn it off.</summary>
    internal bool MakeThumbnails { get; init; } = true;

    /// <summary>
    /// Every argument is optional. A missing store gets a default instance and a missing game
    /// folder is searched for; if that search finds nothing, LoadAsync later reports a problem
    /// instead of loading.
    /// </summary>
    public CustomizeViewModel(SkinPresetStore? store = null, string? gameDir = null,
        Action<string>? copyToClipboard = null, string? dropzone = null,
        string? manifestPath = null)
    {
        _store = store ?? new SkinPresetStore(null);
        _gameDir = gameDir ?? GameArchives.FindGameDir();
        _copy = copyToClipboard;
        _dropzone = dropzone;
        _manifestPath = manifestPath;
        _bakeTimer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(45) };
        // The tick stops the timer first, so one scheduled preview produces one bake. The task is
        // discarded because BakePreviewAsync reports its own failures through Status.
        _bakeTimer.Tick += (_, _) =>
        {
            _bakeTimer.Stop();
            _ = BakePreviewAsync();
        };
        // Finish options come straight from the enum. A SkinFinish value with no case in
        // FinishName or FinishHint shows its enum name and an empty hint.
        Finishes = [.. Enum.GetValues<SkinFinish>().Select(f =>
            new SkinOption { Id = f.ToString(), Name = FinishName(f), Hint = FinishHint(f) })];
        Swatches = [.. new[]
        {
            "#1B1C1E","#3A3D41","#6E737A","#B9BEC4","#E6E9EC",
            "#24402E","#4B5B3A","#6B6A45","#9C8A62","#C8743A",
            "#8A2E24","#5A3218","#6B4226","#A8864F",
            "#27303D","#4F7AA8","#2E4A5C","#7A5634",
            "#39FF14","#CCFF00","#FFF01F","#FF5F1F","#FF073A","#FF2BD6","#B026FF","#1F51FF","#22E1FF",
        }.Select(h => new SkinSwatch(h, SkinPresetRow.Frozen(h)))];

        // Any parameter other than the ATV kind's name, including null, selects the weapon list.
        SelectCategoryCommand = new RelayCommand(p =>
            ShowWeapons = p as string != nameof(SkinKind.Atv));
        SelectPartCommand = new RelayCommand(
            p => { if (p is SkinPartRow row) SelectedPart = row; });
        SwatchCommand = new RelayCommand(p =>
        {
            if (p is string hex) SetColor(hex);
        });
        // Clearing the colour returns the part, and any parts linked to it, to the game's own
        // colour. The command is enabled only while a part is selected.
        OwnColorCommand = new RelayCommand(
            () => Edit("color", s => s.Color = null, linked: true),
            () => SelectedPart is not null);
        FinishCommand = new RelayCommand(p =>
        {
            // Ids are enum names; an id that does not parse is ignored. The lighting command below
            // follows the same rule.
            if (p is string id && Enum.TryParse(id, out SkinFinish finish))
                SelectedFinish = finish;
        });
        // The string "none" and null both clear the pattern; any other string is stored as the
        // pattern id.
        PatternCommand = new RelayCommand(p =>
            SelectedPattern = p as string is "none" or null ? null : p as string);
        ImportPatternCommand = new RelayCommand(
            () => { if (PickOpenFile("Choose a picture to use as a pattern") is { } f) ImportPattern(f); },
            () => SelectedPart is not null);
        ExportTemplateCommand = new RelayCommand(
            () => { if (SelectedSheet is { } sheet && PickSaveFile(
                $"{Safe(Selected?.Name)} - {sheet.Name}.png") is { } f) ExportTemplate(f); },
            () => SelectedSheet is not null);
        ImportTextureCommand = new RelayCommand(
            () => { if (SelectedSheet is not null && PickOpenFile(
                "Choose your painted texture (the exported template, edited)") is { } f)
                ImportTexture(f); },
            () => SelectedSheet is not null);
        // Enabled only when the selected sheet resolves to a game path and the current recipe
        // already maps that path to a player texture.
        ClearTextureCommand = new RelayCommand(ClearTexture, () =>
            SelectedSheet is { } sheet && SheetPath(sheet) is { } path
            && CurrentRecipe().Textures.ContainsKey(path));
        ResetViewCommand = new RelayCommand(() => ResetViewToken++);
        LightingCommand = new RelayCommand(p =>
        {
            if (p is string id && Enum.TryParse(id, out PreviewLighting l)) Lighting = l;
        });
        // The preset commands ignore parameters that are not preset rows. Rename and delete also
        // ignore rows that are not user presets.
        UsePresetCommand = new RelayCommand(p => { if (p is SkinPresetRow r) UsePreset(r); });
        FavoriteCommand = new RelayCommand(p => { if (p is SkinPresetRow r) ToggleFavorite(r); });
        RenamePresetCommand = new RelayCommand(p =>
        {
            if (p is not SkinPresetRow r || !r.IsUser) return;
            r.EditName = r.Name;
            r.IsRenaming = true;
        });
        CommitRenameCommand = new RelayCommand(p => { if (p is SkinPresetRow r) CommitRename(r); });
        DuplicatePresetCommand = new RelayCommand(p => { if (p is SkinPresetRow r) Duplicate(r); });
        DeletePresetCommand = new RelayCommand(p => { if (p is SkinPresetRow r && r.IsUser) Delete(r); });
        // Opens the save prompt with a suggested name. ConfirmSavePresetCommand does the actual
        // save, and changing the selection closes the prompt.
        SavePresetCommand = new RelayCommand(() =>
        {
            NewPresetName = SuggestName();
            SavingPreset = true;
        }, () => _subject is not null);
        ConfirmSavePresetCommand = new RelayCommand(() => SavePreset(NewPresetName));
        CancelSavePresetCommand = new RelayCommand(() => SavingPreset = false);
        MatchPairCommand = new RelayCommand(() => _ = MatchPairAsync(), () => _catalog is not null);
        // Apply stays enabled with no pending drafts while the installer reports its output stale,
        // so stale output can be written again without any new edit.
        ApplyCommand = new RelayCommand(() => _ = ApplyAsync(),
            () => !Busy && (PendingItems().Count > 0 || _installer?.IsStale(_manifest) == true));
        // Enabled only when the selected item has at least one snapshot on its own stack.
        UndoCommand = new RelayCommand(Undo, () => Selected is { } row
            && _undo.TryGetValue(row.Item.Key, out var s) && s.Count > 0);
        RestoreOriginalCommand = new RelayCommand(RestoreOriginal,
            () => Selected is not null && !CurrentRecipe().IsOriginal);
        RemoveAllCommand = new RelayCommand(() => _ = RemoveAllAsync(),
            () => !Busy && _manifest.Applied.Count > 0);
        RestartGameCommand = new RelayCommand(() => RestartGameRequested?.Invoke(), GameRunning);
        // The launch options are computed from the game folder. The copy only happens when a
        // folder is known.
        CopyLaunchOptionsCommand = new RelayCommand(() =>
        {
            if (_gameDir is not null) _copy?.Invoke(DropzoneLaunch.Required(_gameDir));
            Notify?.Invoke("Launch options copied");
        });
        // Presets come from the store alone, so they are listed at construction without waiting
        // for the catalog.
        RefreshPresets();
    }

    public event Action<string>? Notify;
    public event Action? RestartGameRequested;

    public string LoadStatus
    {
        get => _loadStatus;
        private set => Set(ref _loadStatus, value);
    }

    public bool IsLoading
    {
        get => _loading;
        // IsReady depends on both the loading flag and the catalog, so it is announced again
        // whenever the flag changes.
        private set { if (Set(ref _loading, value)) OnPropertyChanged(nameof(IsReady)); }
    }

    public bool IsReady => !_loading && _catalog is not null;

    public string? Problem
    {
        get => _problem;
        private set { if (Set(ref _problem, value)) OnPropertyChanged(nameof(HasProblem)); }
    }

    public bool HasProblem => _problem is not null;

    /// <summary>
    /// Showing the page starts the catalog load once, checks the running game's launch options
    /// again, reloads the selected item's preview if a hide dropped it, and resumes thumbnails.
    /// Hiding cancels thumbnails, voids any pending or running bake by bumping _bakeVersion, and
    /// releases the scene, textures and subject.
    /// </summary>
    public void SetVisible(bool on)
    {
        _visible = on;
        if (on)
        {
            // ??= shares one load task with EnsureLoadedAsync, so repeated visits never start a
            // second load.
            _loadTask ??= LoadAsync();
            CheckLaunchOptions();
            // Scene is null after a hide, so this is the path that rebuilds the preview when the
            // page is shown again.
            if (_catalog is not null && Selected is not null && Scene is null)
                _ = LoadSubjectAsync(Selected);
            StartThumbnails();
        }
        else
        {
            _thumbs?.Cancel();
            _bakeTimer.Stop();
            // A bake that finishes after this sees a different version and discards its result,
            // instead of restoring textures that were just released.
            _bakeVersion++;
            Scene = null;
            AfterTextures = null;
            BeforeTextures = null;
            _original = [];
            _subject = null;
            // Every catalogued item keeps its decoded textures, which adds up. It
            // reloads on the next visit.
            _catalog?.Trim();
        }
    }

    /// <summary>The catalog load, awaitable; kicks it off if nothing has yet.</summary>
    public Task EnsureLoadedAsync() => _loadTask ??= LoadAsync();

    /// <summary>
    /// Loads the catalog on a worker thread. Back on the UI thread it builds the installer and its
    /// manifest, creates a row per item with its Edited or Applied state, filters, and selects the
    /// first visible row, which starts that item's subject load.
    /// </summary>
    private async Task LoadAsync()
    {
        // With no game folder there is nothing to read: the page shows a problem, and IsReady
        // stays false because _catalog stays null.
        if (_gameDir is null)
        {
            Problem = "theHunter: Call of the Wild isn't installed in Steam's usual folder, so " +
                "Deadeye can't read its weapons and ATVs.";
            return;
        }
        IsLoading = true;
        LoadStatus = "Reading the game's weapons and ATVs…";
        try
        {
            // The worker lambda captures a local copy of the folder. Progress messages are posted
            // back through the dispatcher because the load callback runs on the worker thread.
            var dir = _gameDir;
            _catalog = await Task.Run(() => SkinCatalog.Load(dir,
                s => Application.Current?.Dispatcher.BeginInvoke(() => LoadStatus = s)));
            _installer = new SkinInstaller(_catalog, _dropzone, _manifestPath);
            _manifest = _installer.Load();
            _all = [.. _catalog.Items.Select(i => new SkinItemRow(i))];
            foreach (var row in _all) row.State = RowState(row.Item);
            Filter();
            // Setting Selected here starts the first item's subject load.
            if (Items.FirstOrDefault() is { } first) Selected = first;
            if (_installer.IsStale(_manifest))
                Status = "The game has updated since your skins were applied: press Apply to " +
                    "rebuild them for this version.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // An unreadable installation is the player's own files moved; every
            // other failure here is a bug and takes the normal crash path.
            Problem = "Couldn't read the game's files: " + ex.Message;
            Log.Error("Skins: catalog failed", ex);
        }
        finally
        {
            // Runs after success and after a handled failure alike, so the spinner stops and the
            // match command rechecks whether a catalog now exists. Thumbnails start only if the
            // page is still shown.
            IsLoading = false;
            OnPropertyChanged(nameof(IsReady));
            MatchPairCommand.Refresh();
            if (_visible) StartThumbnails();
        }
    }

    // ---------------------------- the browser ----------------------------

    public bool ShowWeapons
    {
        get => _showWeapons;
        set
        {
            // Acts only on a real change. The search is cleared through its field and announced by
            // hand; then the list is rebuilt and the last row picked in this category is restored
            // if it is still listed, else the first row is picked.
            if (!Set(ref _showWeapons, value)) return;
            OnPropertyChanged(nameof(ShowAtvs));
            _search = "";
            OnPropertyChanged(nameof(Search));
            Filter();
            var kind = value ? SkinKind.Weapon : SkinKind.Atv;
            SkinItemRow? pick = _pair.TryGetValue(kind, out var was) && Items.Contains(was)
                ? was : Items.FirstOrDefault();
            // Selected ignores null, so an empty category keeps the previous selection.
            Selected = pick;
        }
    }

    public bool ShowAtvs
    {
        get => !_showWeapons;
        set => ShowWeapons = !value;
    }

    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value ?? "")) Filter(); }
    }

    public string CountLabel => Items.Count == 1 ? "1 item" : $"{Items.Count} items";

    /// <summary>
    /// Splits the search into words and keeps rows of the current kind in which every word appears,
    /// ignoring case, in the name or the category. For example, "bolt 308" needs both words
    /// somewhere. An empty search keeps every row of the kind.
    /// </summary>
    private void Filter()
    {
        var kind = _showWeapons ? SkinKind.Weapon : SkinKind.Atv;
        var words = _search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var shown = _all.Where(r => r.Item.Kind == kind && words.All(w =>
            r.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
            || r.Category.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        Items.Clear();
        foreach (var r in shown) Items.Add(r);
        OnPropertyChanged(nameof(CountLabel));
    }

    public SkinItemRow? Selected
    {
        get => _selected;
        set
        {
            // Null and a repeated value are ignored. A real change records the row as its kind's
            // member of the pair, closes any open save prompt and starts loading the item's
            // subject.
            if (value is null || !Set(ref _selected, value)) return;
            _pair[value.Item.Kind] = value;
            OnPropertiesChanged(nameof(SelectedLabel), nameof(PairLabel));
            SavingPreset = false;
            _ = LoadSubjectAsync(value);
        }
    }

    private SkinItemRow? _selected;

    /// <summary>The shared preview: the selected item's revision of the scene.</summary>
    public SkinScene? Scene
    {
        get => _scene;
        private set => Set(ref _scene, value);
    }
    private SkinScene? _scene;

    /// <summary>After / Before, for the split preview and each part card.</summary>
    public IReadOnlyList<ImageSource>? AfterTextures
    {
        get => _afterTextures;
        private set => Set(ref _afterTextures, value);
    }
    private IReadOnlyList<ImageSource>? _afterTextures;

    public IReadOnlyList<ImageSource>? BeforeTextures
    {
        get => _beforeTextures;
        private set => Set(ref _beforeTextures, value);
    }
    private IReadOnlyList<ImageSource>? _beforeTextures;

    public bool SubjectLoading
    {
        get => _subjectLoading;
        private set => Set(ref _subjectLoading, value);
    }
    private bool _subjectLoading;

    public SkinSubject? Subject => _subject;

    /// <summary>
    /// Loads the item's parts, 3-D scene and 1024-sized preview textures on a worker thread. When
    /// the item has an applied recipe, the Before textures are baked from it, so the comparison
    /// starts from what the game wears.
    /// </summary>
    private async Task LoadSubjectAsync(SkinItemRow row)
    {
        var catalog = _catalog;
        if (catalog is null) return;
        // Taking a new load version invalidates any earlier load still running, and bumping
        // _bakeVersion discards bakes made for the previous subject.
        var version = ++_loadVersion;
        _bakeVersion++;
        SubjectLoading = true;
        try
        {
            var applied = _manifest.Applied.TryGetValue(row.Item.Key, out var a) ? a.Recipe : null;
            var (subject, scene, original, textures) = await Task.Run(() =>
            {
                var s = SkinSubject.Load(catalog, row.Item, 1024);
                var sc = SkinScene.Build(s);
                // A sheet without a preview dif gets a null entry, so indices still line up with
                // Sets.
                var orig = s.Sets
                    .Select(@set => @set.PreviewDif is { } dif ? SkinScene.Bitmap(dif) : null!)
                    .ToArray();
                return (s, sc, orig,
                    applied is null ? (IReadOnlyList<ImageSource>)orig : BakeAll(s, applied, orig));
            });
            if (version != _loadVersion || !_visible) return; // the player moved on
            _subject = subject;
            _original = original;
            // Caching the parts by key lets PartsOf and SavePreset map roles for this item later
            // without loading it again.
            _roleCache[row.Item.Key] = subject.Parts;
            Parts.Clear();
            for (int i = 0; i < subject.Parts.Count; i++)
                Parts.Add(new SkinPartRow(subject.Parts[i], i));
            // Only editable sheets are offered for a player's own texture.
            Sheets.Clear();
            for (int i = 0; i < subject.Sets.Count; i++)
            {
                if (!subject.Sets[i].Editable) continue;
                var parts = PartsOnSheet(subject, i);
                // A sheet's id is its index in Sets, written in the invariant culture so that
                // SheetPath, export and import can parse it back. Names count only editable
                // sheets, so they run Sheet 1, Sheet 2 even when Sets has gaps.
                Sheets.Add(new SkinOption
                {
                    Id = i.ToString(CultureInfo.InvariantCulture),
                    Name = $"Sheet {Sheets.Count + 1}",
                    Hint = parts,
                });
            }
            // The part is selected only after Parts is filled, so SyncEditor reads a real style.
            // The immediate bake that follows then replaces the After textures with the draft's
            // look.
            SelectedSheet = Sheets.FirstOrDefault();
            Scene = scene;
            BeforeTextures = textures;
            AfterTextures = textures;
            SelectedPart = Parts.FirstOrDefault();
            RefreshPartRows();
            RefreshState();
            SchedulePreview(immediate: true);
            RefreshPatterns();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failures other than running out of memory become a status line, but only for the
            // load that is still current. The finally clears the spinner under the same condition,
            // so a stale load never hides a newer load's progress.
            if (version != _loadVersion) return;
            Status = row.Name + " couldn't be read: " + ex.Message;
            Log.Error($"Skins: loading {row.Item.Key} failed", ex);
        }
        finally
        {
            if (version == _loadVersion) SubjectLoading = false;
        }
    }

    /// <summary>Which part categories a sheet actually wears, for the exporter's
    /// dropdown to say what each one carries.</summary>
    private static string PartsOnSheet(SkinSubject s, int set)
    {
        // The part map holds one byte per texel, with 255 meaning no part. It is sampled at every
        // 97th entry rather than read whole, and indices beyond the subject's part count are
        // dropped before the names are joined in index order.
        var map = s.Sets[set].PreviewParts;
        var found = new HashSet<int>();
        for (int i = 0; i < map.Length; i += 97)
            if (map[i] != 255) found.Add(map[i]);
        return string.Join(", ", found.OrderBy(x => x).Where(x => x < s.Parts.Count)
            .Select(x => s.Parts[x].Name));
    }

    /// <summary>One baked preview texture per weight-map sheet; sheets the recipe
    /// does not change come back as the original.</summary>
    private static IReadOnlyList<ImageSource> BakeAll(SkinSubject s, SkinRecipe recipe,
        IReadOnlyList<BitmapSource> original, Func<string, DecodedImage?>? images = null)
    {
        // Each sheet is handled on its own. Sheets that are not editable or lack a preview dif
        // reuse the original bitmap at the same index. The rest are baked from the preview dif and
        // mpm with the recipe, plus the player's texture when the recipe names one for that
        // sheet's dif path.
        var textures = new ImageSource[s.Sets.Count];
        for (int i = 0; i < s.Sets.Count; i++)
        {
            var set = s.Sets[i];
            if (!set.Editable || set.PreviewDif is null) { textures[i] = original[i]; continue; }
            DecodedImage? own = null;
            // With no image loader, as when LoadSubjectAsync bakes the applied recipe, no player
            // texture is read and own stays null.
            if (recipe.Textures.TryGetValue(set.DifPath, out var file))
                own = images?.Invoke(file);
            // Only effects need the sheet's position map
            var positions = SkinBaker.UsesEffects(recipe) ? s.PositionMap(set, set.PreviewSize) : null;
            var baked = SkinBaker.Bake(s.Item.Kind, s.Parts, set.PreviewParts, set.PreviewSize,
                set.PreviewDif, set.PreviewMpm, recipe, own, images, positions).Item1;
            textures[i] = SkinScene.Bitmap(baked);
        }
        return textures;
    }

    /// <summary>
    /// Player pictures and textures are looked up by name in the skins folder. Both the preview
    /// bake and the installer's Apply are given this loader.
    /// </summary>
    private DecodedImage? LoadImage(string name) =>
        SkinImages.Load(SkinPresetStore.SkinsFolder, name);

    /// <summary>
    /// Bumping the version first makes any running bake stale. Immediate bakes now; otherwise the
    /// timer is restarted, so the bake waits 45 ms after the last call.
    /// </summary>
    private void SchedulePreview(bool immediate = false)
    {
        _bakeVersion++;
        if (immediate) { _bakeTimer.Stop(); _ = BakePreviewAsync(); return; }
        _bakeTimer.Stop();
        _bakeTimer.Start();
    }

    private async Task BakePreviewAsync()
    {
        var subject = _subject;
        if (subject is null) return;
        var version = ++_bakeVersion;
        // The recipe is cloned before the worker starts, so edits made in the meantime cannot
        // change what this bake reads. _original is captured for the same reason, since hiding the
        // page replaces it.
        var recipe = CurrentRecipe().Clone();
        var original = _original;
        IReadOnlyList<ImageSource> textures;
        try
        {
            textures = await Task.Run(() => BakeAll(subject, recipe, original, LoadImage));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Error("Skins: preview bake failed", ex);
            Status = "The preview couldn't be updated: " + ex.Message;
            return;
        }
        if (version != _bakeVersion || subject != _subject) return; // superseded or moved on
        AfterTextures = textures;
        // Finishes come from the same recipe snapshot as the textures, so the part swatches match
        // the image just published.
        PartFinishes = subject.Parts.Select(p => PreviewFinish(recipe.StyleOf(p.Key))).ToList();
        // Counts published bakes only; discarded and failed bakes do not raise it.
        PreviewBakes++;
    }

    public int PreviewBakes { get; private set; }

    /// <summary>Each part's paint as the preview has actually drawn it, which is
    /// what keeps a chrome part's swatch close to what it looks like.</summary>
    public IReadOnlyList<SkinFinish> PartFinishes
    {
        get => _finishes;
        private set => Set(ref _finishes, value);
    }
    private IReadOnlyList<SkinFinish>? _finishes;

    /// <summary>What the game is wearing for this item right now: an unapplied
    /// draft must not read as already applied.</summary>
    private SkinRecipe AppliedRecipe(string key) =>
        _manifest.Applied.TryGetValue(key, out var a) ? a.Recipe : new SkinRecipe();

    public SkinRecipe CurrentRecipe()
        => Selected is { } row ? RecipeOf(row.Item.Key) : new SkinRecipe();

    /// <summary>
    /// A draft wins over the applied recipe. With neither, an empty recipe stands for the game's
    /// own look.
    /// </summary>
    private SkinRecipe RecipeOf(string key)
        => _drafts.TryGetValue(key, out var d) ? d : AppliedRecipe(key);

    /// <summary>
    /// Only a draft that differs from what is applied counts; a draft equal to the manifest's
    /// recipe reports false.
    /// </summary>
    private bool HasDraft(string key)
        => _drafts.TryGetValue(key, out var d) && !d.Equals(AppliedRecipe(key));

    private List<SkinItem> PendingItems()
        => _all.Where(r => HasDraft(r.Item.Key)).Select(r => r.Item).ToList();

    /// <summary>
    /// Edited outranks Applied, so an applied item with further changes shows Edited, and an
    /// untouched item shows an empty label.
    /// </summary>
    private string RowState(SkinItem item)
        => HasDraft(item.Key) ? "Edited" : _manifest.Applied.ContainsKey(item.Key) ? "Applied" : "";

    /// <summary>Snapshot the current draft before a change, folding a run of
    /// values being dragged into one entry.</summary>
    private void PushUndo(string field)
    {
        // Merging example: dragging scale gives ticks at 0, 300 and 900 ms. The first tick pushes;
        // the second and third each fall within 700 ms of the tick before them and only move the
        // timestamp, so the whole drag is one undo step. Fields such as finish push on every
        // change.
        if (Selected is not { } row) return;
        var now = DateTime.UtcNow;
        // A continuous control reports every tick as it is dragged: snapshotting
        // each tick would bury the player's change beneath copies of itself
        bool continuous = field is "scale" or "rotation" or "hex" or "hsv";
        if (field == _lastPushField && continuous && (now - _lastPush).TotalMilliseconds < 700)
        { _lastPush = now; return; }
        _lastPush = now;
        _lastPushField = field;
        if (!_undo.TryGetValue(row.Item.Key, out var stack))
            _undo[row.Item.Key] = stack = new Stack<SkinRecipe>();
        // The snapshot is the recipe before the change, cloned so later edits to the draft do not
        // alter history.
        stack.Push(RecipeOf(row.Item.Key).Clone());
        if (stack.Count > UndoLimit)
        {
            // Stack keeps the newest at the top: trim the oldest off its bottom
            var keep = stack.Reverse().Skip(stack.Count - UndoLimit).ToList();
            // Example at the limit: with 61 entries, Reverse lists the oldest first and Skip(1)
            // drops it. Pushing the rest in that order puts the newest back on top.
            stack.Clear();
            foreach (var recipe in keep) stack.Push(recipe);
        }
    }

    /// <summary>Put the selected item's draft in place, removing it when it has
    /// come back to what the game shows.</summary>
    private void SetDraft(SkinRecipe recipe)
    {
        // The draft is stored, then removed again if it equals the applied recipe, so going back
        // to the applied look leaves no pending change. The row label, part cards, commands and a
        // debounced preview then all follow from the new recipe.
        if (Selected is not { } row) return;
        _drafts[row.Item.Key] = recipe;
        if (!HasDraft(row.Item.Key)) _drafts.Remove(row.Item.Key);
        row.State = RowState(row.Item);
        RefreshPartRows();
        RefreshState();
        SchedulePreview();
    }

    private void Edit(string field, Action<PartStyle> change, bool linked)
    {
        // _syncing blocks edits raised while SyncEditor pushes values into bound controls.
        // Otherwise each loaded value would be written back as a new edit and a new undo entry.
        if (_syncing || Selected is null || SelectedPart is not { } part || _subject is null)
            return;
        PushUndo(field);
        var recipe = CurrentRecipe().Clone();
        var targets = new List<SkinPartInfo> { part.Info };
        // Linking spreads a colour over parts of the same metal; details stay
        // anchored to their own colour.
        if (linked && LinkColors && part.Info.Role != "details")
            targets.AddRange(_subject.Parts.Where(p => p.Key != part.Info.Key
                && p.Role != "details" && p.Metal == part.Info.Metal));
        foreach (var t in targets)
        {
            var s = recipe.StyleOf(t.Key).Clone();
            change(s);
            recipe.Parts[t.Key] = s;
        }
        SetDraft(recipe);
        SyncEditor();
    }

    public SkinPartRow? SelectedPart
    {
        get => _selectedPart;
        set
        {
            // Part cards carry their own selection flag, set by reference, so one card is marked,
            // or none when the value is null. The editor then loads the new part's style.
            if (!Set(ref _selectedPart, value)) return;
            foreach (var p in Parts) p.IsSelected = ReferenceEquals(p, value);
            SyncEditor();
            OwnColorCommand.Refresh();
            ImportPatternCommand.Refresh();
        }
    }
    private SkinPartRow? _selectedPart;

    /// <summary>The part the pointer is over in the preview, which lights its
    /// target in the 3-D view. Set by the preview, never by the player.</summary>
    public int HoverPart
    {
        // Starts at -1, meaning no part. HighlightPart mirrors it and is announced along with it.
        get => _hoverPart;
        set { if (Set(ref _hoverPart, value)) OnPropertyChanged(nameof(HighlightPart)); }
    }
    private int _hoverPart = -1;

    public int HighlightPart => _hoverPart;

    public bool LinkColors
    {
        get => _link;
        set => Set(ref _link, value);
    }
    private bool _link = true;

    public bool HasParts => Parts.Count > 0;
    public ObservableCollection<SkinOption> Patterns { get; } = new();

    /// <summary>
    /// Built once per instance from the baker's effect list, each effect with its cached 48 px
    /// swatch.
    /// </summary>
    public ObservableCollection<SkinOption> Effects { get; } = new(SkinBaker.Effects.Select(e =>
        new SkinOption { Id = e.Id, Name = e.Name, Hint = e.Hint, Image = PatternImage(e.Id) }));

    // ---------------------------- the colour half ----------------------------

    public IReadOnlyList<SkinSwatch> Swatches { get; }
    public IReadOnlyList<SkinOption> Finishes { get; }

    /// <summary>
    /// With no part selected, the editor shows a default style.
    /// </summary>
    private PartStyle CurrentStyle
        => SelectedPart is { } part ? CurrentRecipe().StyleOf(part.Info.Key) : new PartStyle();

    public string ColorHex
    {
        get => _hex;
        set
        {
            // The raw text is kept even when it is not a valid colour, so partial typing stays in
            // the box. Only text that SkinColor.Normalize accepts becomes an edit.
            if (!Set(ref _hex, value ?? "")) return;
            var hex = SkinColor.Normalize(value);
            if (hex is not null) Edit("hex", s => s.Color = hex, linked: true);
        }
    }
    private string _hex = "";

    /// <summary>
    /// True when the part shows the game's colour: it has no colour of its own and no pattern.
    /// </summary>
    public bool HasOwnColor => CurrentStyle.Color is null && CurrentStyle.Pattern is null;

    /// <summary>
    /// A transparent brush stands for no colour.
    /// </summary>
    public Brush ColorBrush => SkinPresetRow.Frozen(CurrentStyle.Color ?? "#00000000");

    public bool ShowAdvancedColor
    {
        get => _advanced;
        set => Set(ref _advanced, value);
    }
    private bool _advanced;

    // HSV: hue in degrees, saturation and value 0..1
    public double Hue { get => _hue; set { if (Set(ref _hue, value)) FromHsv(); } }
    public double Saturation { get => _sat; set { if (Set(ref _sat, value)) FromHsv(); } }
    public double Value { get => _val; set { if (Set(ref _val, value)) FromHsv(); } }
    private double _hue, _sat, _val;

    public Brush HueBrush => Hsv(_hue, 1, 1);

    /// <summary>
    /// Runs on every HSV slider change. The hue strip is always refreshed, and while SyncEditor is
    /// loading values nothing else happens. Otherwise the HSV becomes hex, the hex field is updated
    /// under _syncing so its binding cannot start its own edit, and the colour is stored as an hsv
    /// edit.
    /// </summary>
    private void FromHsv()
    {
        OnPropertyChanged(nameof(HueBrush));
        if (_syncing) return;
        var c = ((SolidColorBrush)Hsv(_hue, _sat, _val)).Color;
        var hex = SkinColor.Format(c.R, c.G, c.B);
        _syncing = true;
        _hex = hex;
        OnPropertyChanged(nameof(ColorHex));
        _syncing = false;
        Edit("hsv", s => s.Color = hex, linked: true);
    }

    /// <summary>
    /// HSV to RGB. Hue is wrapped into 0..360 (for example, -30 becomes 330) and the other two are
    /// clamped. Example h=200, s=v=1: c=1, x≈0.667, m=0, and the case below 240 gives (0, 0.667,
    /// 1), which is RGB 0,170,255. The brush is frozen so it can be shared.
    /// </summary>
    private static Brush Hsv(double h, double s, double v)
    {
        h = (h % 360 + 360) % 360; s = Math.Clamp(s, 0, 1); v = Math.Clamp(v, 0, 1);
        var c = v * s;
        var x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        var m = v - c;
        var (r, g, b) = h switch
        {
            < 60 => (c, x, 0.0), < 120 => (x, c, 0.0), < 180 => (0.0, c, x),
            < 240 => (0.0, x, c), < 300 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        var brush = new SolidColorBrush(Color.FromRgb(
            (byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255)));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The inverse of Hsv for 8-bit channels. For 0,170,255 the maximum is blue and d=1, so
    /// h=60*((0-0.667)+4)=200, s=1 and v=1, matching the example above. Grey gives hue 0, black
    /// also gives saturation 0, and a negative hue in the red sector is shifted into 0..360.
    /// </summary>
    private static (double h, double s, double v) ToHsv(byte r8, byte g8, byte b8)
    {
        double r = r8 / 255.0, g = g8 / 255.0, b = b8 / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
        double h = d == 0 ? 0 : max == r ? 60 * (((g - b) / d) % 6)
            : max == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
        return ((h + 360) % 360, max == 0 ? 0 : d / max, max);
    }

    /// <summary>
    /// Text that does not normalize is ignored. A swatch is not a dragged control, so each click is
    /// its own undo step.
    /// </summary>
    public void SetColor(string hex)
    {
        var h = SkinColor.Normalize(hex);
        if (h is not null) Edit("swatch", s => s.Color = h, linked: true);
    }

    public SkinFinish SelectedFinish
    {
        get => CurrentStyle.Finish;
        // The getter reads the selected part's finish, so after an edit the new value is announced
        // by SyncEditor.
        set => Edit("finish", s => s.Finish = value, linked: true);
    }

    public string FinishLabel => FinishName(CurrentStyle.Finish);

    // ------------------------- the pattern half -------------------------

    public string? SelectedPattern
    {
        get => CurrentStyle.Pattern;
        // Clearing the pattern also resets scale and rotation to their defaults. Pattern changes
        // never spread to linked parts.
        set => Edit("pattern", s =>
        {
            s.Pattern = value;
            if (value is null) { s.PatternScale = 1; s.PatternRotation = 0; }
        }, linked: false);
    }

    public bool HasPattern => CurrentStyle.Pattern is not null;

    public double PatternScale
    {
        get => CurrentStyle.PatternScale;
        // Clamped to 0.25..4 and rounded to two places, so 5 becomes 4 and 0.333 becomes 0.33.
        set => Edit("scale", s => s.PatternScale = Math.Round(Math.Clamp(value, 0.25, 4), 2), linked: false);
    }

    public double PatternRotation
    {
        get => CurrentStyle.PatternRotation;
        // Clamped to 0..180 degrees and rounded to whole degrees.
        set => Edit("rotation", s => s.PatternRotation = Math.Round(Math.Clamp(value, 0, 180)), linked: false);
    }

    public string PatternScaleLabel => $"{CurrentStyle.PatternScale:0.00}×";
    public string PatternRotationLabel => $"{CurrentStyle.PatternRotation:0}°";

    private bool _syncing;

    /// <summary>
    /// Copies the selected part's style into the editor's backing fields and option flags, then
    /// announces every dependent property. _syncing stays set throughout, so bindings echoing these
    /// values cannot reach Edit. The HSV fields keep their previous values when the colour is null
    /// or does not parse.
    /// </summary>
    private void SyncEditor()
    {
        _syncing = true;
        try
        {
            var s = CurrentStyle;
            _hex = s.Color ?? "";
            if (SkinColor.TryParse(s.Color, out var r, out var g, out var b))
            {
                var (h, sat, v) = ToHsv(r, g, b);
                _hue = h; _sat = sat; _val = v;
            }
            foreach (var f in Finishes) f.IsSelected = f.Id == s.Finish.ToString();
            foreach (var p in Patterns) p.IsSelected = p.Id == (s.Pattern ?? "none");
            foreach (var e in Effects) e.IsSelected = e.Id == s.Pattern;
            OnPropertiesChanged(
                nameof(ColorHex), nameof(Hue), nameof(Saturation), nameof(Value), nameof(HueBrush),
                nameof(HasOwnColor), nameof(ColorBrush), nameof(SelectedFinish), nameof(FinishLabel),
                nameof(SelectedPattern), nameof(HasPattern), nameof(PatternScale), nameof(PatternRotation),
                nameof(PatternScaleLabel), nameof(PatternRotationLabel), nameof(HasParts));
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// The swatch shows the colour, else the pattern, else an empty brush. The summary joins the
    /// colour in upper case, a finish other than Original and the pattern name, for example
    /// "#4F7AA8 · Chrome", and reads Original when none of these apply.
    /// </summary>
    private void RefreshPartRows()
    {
        var recipe = CurrentRecipe();
        foreach (var part in Parts)
        {
            var s = recipe.StyleOf(part.Info.Key);
            part.Swatch = s.Color is { } c ? SkinPresetRow.Frozen(c)
                : s.Pattern is { } p ? PatternBrush(p) : SkinPresetRow.Frozen(null);
            var bits = new List<string>();
            if (s.Color is { } own) bits.Add(own.ToUpperInvariant());
            if (s.Finish != SkinFinish.Original) bits.Add(FinishName(s.Finish));
            if (s.Pattern is { } pattern) bits.Add(PatternName(pattern));
            part.Summary = bits.Count == 0 ? "Original" : string.Join(" · ", bits);
        }
        OnPropertyChanged(nameof(HasParts));
    }

    /// <summary>
    /// Rebuilds the pattern list in order: None, then the built-in patterns, then each picture in
    /// the skins folder with an image extension, oldest first by creation time. A picture's id is
    /// image: followed by its file name.
    /// </summary>
    private void RefreshPatterns()
    {
        Patterns.Clear();
        Patterns.Add(new SkinOption { Id = "none", Name = "None" });
        foreach (var p in SkinBaker.Patterns)
            Patterns.Add(new SkinOption { Id = p.Id, Name = p.Name, Image = PatternImage(p.Id) });
        try
        {
            if (Directory.Exists(SkinPresetStore.SkinsFolder))
                foreach (var f in Directory.GetFiles(SkinPresetStore.SkinsFolder)
                    .Where(f => SkinImages.Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(File.GetCreationTimeUtc))
                    Patterns.Add(new SkinOption
                    {
                        Id = "image:" + Path.GetFileName(f),
                        Name = "Your picture",
                        Image = Thumbnail(f),
                    });
        }
        catch (IOException) { /* the list still has the built-ins */ }
        // Flags are set again because the option objects were just recreated. Effects use the same
        // Pattern field, so their flags are reset from the same id.
        var current = CurrentStyle.Pattern ?? "none";
        foreach (var p in Patterns) p.IsSelected = p.Id == current;
        foreach (var e in Effects) e.IsSelected = e.Id == current;
    }

    /// <summary>A small preview of the player's own picture, decoded downsampled
    /// rather than read whole.</summary>
    private static ImageSource? Thumbnail(string path)
    {
        try
        {
            // Decoding at 48 px wide keeps the image small. OnLoad reads the file during EndInit
            // so it is not held open, and Freeze lets the image be used across threads.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            bitmap.DecodePixelWidth = 48;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parts of each item by key, filled from loaded subjects and from PartsOf's light loads.
    /// SavePreset reads it for the other pair member's roles.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<SkinPartInfo>> _roleCache = new();

    internal static Brush PatternSwatch(string id)
    {
        var image = PatternImage(id);
        if (image is null) return SkinPresetRow.Frozen(null);
        var brush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Shared by every instance and keyed by pattern or effect id; entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> PatternImages = new();

    /// <summary>A shared 48px swatch of an effect or pattern, made once and
    /// cached.</summary>
    private static ImageSource? PatternImage(string id)
    {
        if (PatternImages.TryGetValue(id, out var cached)) return cached;
        if (SkinBaker.IsEffect(id))
        {
            // The same swatch the baker paints with: what is shown is what will be baked
            return PatternImages[id] = SkinScene.Bitmap(SkinBaker.EffectSwatch(id, 48));
        }
        var pattern = SkinBaker.Patterns.FirstOrDefault(p => p.Id == id);
        // An id that is neither an effect nor a built-in pattern, such as a player picture's, has
        // no swatch here.
        if (pattern is null) return null;
        var tile = SkinBaker.PatternTile(id);
        const int size = 48;
        var pixels = new byte[size * size * 4];
        var colours = pattern.Palette.Select(h =>
        {
            SkinColor.TryParse(h, out var r, out var g, out var b);
            return (r, g, b);
        }).ToArray();
        // Nearest sampling from the 512-wide palette-index tile: at 48 px, pixel x=47 reads tile
        // column 47*512/48 = 501. Each tile value indexes the pattern's palette, and pixels are
        // written in BGRA order for Bgra32.
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var (r, g, b) = colours[(int)tile[(y * 512 / size) * 512 + x * 512 / size]];
                int o = (y * size + x) * 4;
                pixels[o] = b; pixels[o + 1] = g; pixels[o + 2] = r; pixels[o + 3] = 255;
            }
        var image = BitmapSource.Create(size, size, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, size * 4);
        image.Freeze();
        return PatternImages[id] = image;
    }

    /// <summary>
    /// Player pictures reuse the thumbnail held in the Patterns list, so a picture that is not
    /// listed there gets an empty swatch.
    /// </summary>
    private Brush PatternBrush(string id)
    {
        var image = id.StartsWith("image:", StringComparison.Ordinal)
            ? Patterns.FirstOrDefault(p => p.Id == id)?.Image : PatternImage(id);
        if (image is null) return SkinPresetRow.Frozen(null);
        var brush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Falls back to the raw id when no effect or pattern carries it.
    /// </summary>
    private static string PatternName(string id)
        => (id.StartsWith("image:", StringComparison.Ordinal) ? "Your picture"
            : SkinBaker.Effects.FirstOrDefault(e => e.Id == id)?.Name
                ?? SkinBaker.Patterns.FirstOrDefault(p => p.Id == id)?.Name ?? id);

    /// <summary>What the preview paints a part's finish as: the chosen finish,
    /// else, for an effect over the original finish, the effect's own base.</summary>
    private static SkinFinish PreviewFinish(PartStyle s) => s.Finish != SkinFinish.Original
        || !SkinBaker.IsEffect(s.Pattern) ? s.Finish
        : s.Pattern switch
        {
            "void" or "oilslick" => SkinFinish.Chrome,
            "damascus" => SkinFinish.Brushed,
            _ => SkinFinish.HighGloss,
        };

    /// <summary>
    /// Check returns null with a problem message when it rejects the picture. Otherwise the file
    /// goes to Import, whose returned name becomes the pattern id. The list is rebuilt first so the
    /// new entry exists, and setting it as the pattern is an undoable edit.
    /// </summary>
    public bool ImportPattern(string file)
    {
        if (SkinImages.Check(file, out var problem) is null) { Status = problem!; return false; }
        var name = SkinImages.Import(file, SkinPresetStore.SkinsFolder);
        RefreshPatterns();
        SelectedPattern = "image:" + name;
        Status = "Your picture is laid over the part as a repeating pattern. " +
                 "Use scale and rotation to fit it.";
        return true;
    }

    public SkinOption? SelectedSheet
    {
        get => _sheet;
        // Each sheet-dependent command checks again whether it can run when the sheet changes.
        set { if (Set(ref _sheet, value))
            { ExportTemplateCommand.Refresh(); ImportTextureCommand.Refresh(); ClearTextureCommand.Refresh(); } }
    }
    private SkinOption? _sheet;

    public bool HasSheets => Sheets.Count > 0;

    /// <summary>Which sheet an option stands for, as its game path.</summary>
    private string? SheetPath(SkinOption sheet)
    {
        // Returns null when there is no subject, when the id is not a number, or when the index is
        // outside Sets.
        if (_subject is null || !int.TryParse(sheet.Id, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var i) || i < 0 || i >= _subject.Sets.Count)
            return null;
        return _subject.Sets[i].DifPath;
    }

    /// <summary>Save the selected sheet's real layout: every texel's colour from
    /// the game's own dif (so nothing shifts), beside a guide picture of which
    /// part each region is.</summary>
    public bool ExportTemplate(string file)
    {
        // Writes the full-resolution dif as the template, then writes a guide of the same size
        // that colours each texel by its part.
        if (_subject is not { } s || SelectedSheet is not { } sheet) return false;
        var index = int.Parse(sheet.Id, CultureInfo.InvariantCulture);
        var set = s.Sets[index];
        var dif = set.Dif.Decode(int.MaxValue);
        SkinImages.SavePng(dif, file);
        // The part map is square, with a side equal to the sheet's longer edge, and is stretched
        // over both axes. For a 2048×1024 sheet, texel (100, 512) reads map row 512*2048/1024 =
        // 1024, column 100.
        var partsAt = s.PartMap(set, Math.Max(dif.Width, dif.Height));

        int size = Math.Max(dif.Width, dif.Height);
        var pixels = new byte[dif.Width * dif.Height * 4];
        var present = new (byte r, byte g, byte b)[]
        {
            (214,69,65),(65,170,90),(70,110,220),(235,190,60),(190,80,210),(60,200,200),(240,140,40),
        };
        for (int y = 0; y < dif.Height; y++)
            for (int x = 0; x < dif.Width; x++)
            {
                int part = partsAt[(y * size / dif.Height) * size + x * size / dif.Width];
                // 255 belongs to no part at all: near black
                var (r8, g8, b8) = part == 255 ? ((byte)20, (byte)20, (byte)20) : present[part % present.Length];
                int o = (y * dif.Width + x) * 4;
                pixels[o] = b8; pixels[o + 1] = g8; pixels[o + 2] = r8; pixels[o + 3] = 255;
            }
        // The guide sits beside the template, with " - guide" added before the extension.
        var guide = Path.Combine(Path.GetDirectoryName(file)!,
            Path.GetFileNameWithoutExtension(file) + " - guide.png");
        SkinImages.SavePng(new DecodedImage(dif.Width, dif.Height, pixels), guide);
        // Legend colour names follow the order of the guide's seven-entry colour table, cycling
        // the same way as present[part % 7].
        string legend = string.Join(", ", s.Parts.Select((p, i) =>
            p.Name + " = " + new[] { "red", "green", "blue", "yellow", "purple", "cyan", "orange" }[i % 7]));
        Status = $"Template saved ({dif.Width}×{dif.Height}) with a guide picture beside it ({legend}).";
        return true;
    }

    /// <summary>Upload a painted texture for the selected sheet. It is checked
    /// against the sheet's shape: another size with the same aspect ratio is
    /// resized to fit.</summary>
    public bool ImportTexture(string file)
    {
        if (_subject is not { } s || SelectedSheet is not { } sheet) return false;
        var set = s.Sets[int.Parse(sheet.Id, CultureInfo.InvariantCulture)];
        // Aspect check example: a 2048×1024 picture for a 4096×2048 sheet has a ratio of 2.0 on
        // both sides and is accepted with a resize note. A 1024×1024 picture against that sheet
        // (1.0 against 2.0) is refused. The tolerance is 0.01.
        if (SkinImages.Check(file, out var problem) is not { } size)
        { Status = problem!; return false; }

        // A picture of another shape can't line up with this sheet's layout:
        // say so rather than bake it wrongly
        if (Math.Abs(size.Width / (double)size.Height
            - set.Dif.Width / (double)set.Dif.Height) > 0.01)
        {
            Status = $"That picture is {size.Width}×{size.Height}; this sheet is " +
                $"{set.Dif.Width}×{set.Dif.Height}. Start from the exported template so " +
                "the layout lines up.";
            return false;
        }
        // The picture is imported before the undo snapshot is taken. The new recipe then maps the
        // sheet's dif path to the stored name.
        var name = SkinImages.Import(file, SkinPresetStore.SkinsFolder);
        PushUndo("texture");
        var recipe = CurrentRecipe().Clone();
        recipe.Textures[set.DifPath] = name;
        SetDraft(recipe);
        ClearTextureCommand.Refresh();
        // Only the widths are compared for the note, since a matching aspect ratio plus an equal
        // width means an equal size.
        Status = size.Width == set.Dif.Width
            ? "Your texture is in the preview. Apply puts it in the game."
            : $"Your texture is in the preview (resized from {size.Width}×{size.Height} to " +
              $"{set.Dif.Width}×{set.Dif.Height}). Apply puts it in the game.";
        return true;
    }

    /// <summary>
    /// Removing the path returns that sheet to the game's texture. Texture is not a dragged field,
    /// so each clear is its own undo step.
    /// </summary>
    private void ClearTexture()
    {
        if (_subject is null || SelectedSheet is not { } sheet) return;
        PushUndo("texture");
        var recipe = CurrentRecipe().Clone();
        if (SheetPath(sheet) is { } path) recipe.Textures.Remove(path);
        SetDraft(recipe);
        ClearTextureCommand.Refresh();
    }

    // ------------------------ presets and the pair ------------------------

    public bool FavoritesOnly
    {
        get => _favoritesOnly;
        // The favourites and effects filters exclude each other. Turning one on clears the other's
        // field directly, which is why the other filter and AllPresets are announced before the
        // list is rebuilt.
        set { if (Set(ref _favoritesOnly, value)) { if (value) _effectsOnly = false;
            OnPropertiesChanged(nameof(EffectsOnly), nameof(AllPresets)); RefreshPresets(); } }
    }

    public bool EffectsOnly
    {
        get => _effectsOnly;
        set { if (Set(ref _effectsOnly, value)) { if (value) _favoritesOnly = false;
            OnPropertiesChanged(nameof(FavoritesOnly), nameof(AllPresets)); RefreshPresets(); } }
    }

    public bool AllPresets
    {
        get => !_favoritesOnly && !_effectsOnly;
        // Only setting true does anything; it clears both filters.
        set { if (value) { _favoritesOnly = _effectsOnly = false;
            OnPropertiesChanged(nameof(FavoritesOnly), nameof(EffectsOnly), nameof(AllPresets)); RefreshPresets(); } }
    }

    public ObservableCollection<SkinPresetRow> Presets { get; } = new();
    private bool _favoritesOnly, _savingPreset, _effectsOnly;
    private string? _selectedPresetId;

    public bool SavingPreset
    {
        get => _savingPreset;
        set => Set(ref _savingPreset, value);
    }

    public string NewPresetName
    {
        get => _newPresetName;
        set => Set(ref _newPresetName, value ?? "");
    }
    private string _newPresetName = "";

    public SkinPresetRow? SelectedPreset =>
        Presets.FirstOrDefault(p => p.Id == _selectedPresetId);

    /// <summary>
    /// Recreates every row from the store, so row state such as an open rename is lost. The
    /// selection is restored from _selectedPresetId.
    /// </summary>
    private void RefreshPresets()
    {
        Presets.Clear();
        foreach (var preset in _store.All.Where(p =>
            (!_favoritesOnly || p.Favorite) && (!_effectsOnly || p.UsesEffects)))
            Presets.Add(new SkinPresetRow(preset) { IsSelected = preset.Id == _selectedPresetId });
    }

    /// <summary>Apply a preset's roles to the selected item: as a draft, so the
    /// player still decides when it goes into the game. A preset never reaches
    /// into the other item's recipe.</summary>
    public void UsePreset(SkinPresetRow row)
    {
        // The recipe starts empty, so parts whose role the preset does not style go back to the
        // game's look. Each part gets the preset's style for its role on this item's side.
        if (_subject is null || Selected is null) return;
        PushUndo("preset");
        var recipe = new SkinRecipe();
        foreach (var part in _subject.Parts)
        {
            var style = row.Preset.StyleFor(
                _subject.Item.Kind == SkinKind.Atv, part.Role);
            if (style is not null) recipe.Parts[part.Key] = style;
        }
        _selectedPresetId = row.Id;
        foreach (var p in Presets) p.IsSelected = p.Id == row.Id;
        SetDraft(recipe);
        SyncEditor();
        Status = "Previewing " + row.Name + ". Nothing changes in the game until you apply.";
    }

    private void ToggleFavorite(SkinPresetRow row)
    {
        // The row is flipped first and stored after. The filtered list is rebuilt only when the
        // flip could make the row drop out of it.
        row.IsFavorite = !row.IsFavorite;
        _store.SetFavorite(row.Id, row.IsFavorite);
        if (_favoritesOnly) RefreshPresets();
    }

    private void CommitRename(SkinPresetRow row)
    {
        if (!row.IsRenaming) return;
        row.IsRenaming = false;
        // The list is rebuilt only when the store accepts the new name; otherwise the row just
        // leaves rename mode.
        if (_store.Rename(row.Id, row.EditName)) RefreshPresets();
    }

    private void Duplicate(SkinPresetRow row)
    {
        var copy = _store.Duplicate(row.Preset);
        RefreshPresets();
        Status = "Made " + copy.Name + ".";
    }

    private void Delete(SkinPresetRow row)
    {
        // A failed delete changes nothing.
        if (!_store.Delete(row.Id)) return;
        if (_selectedPresetId == row.Id) _selectedPresetId = null;
        RefreshPresets();
        Status = "Deleted " + row.Name + ".";
    }

    /// <summary>A name that does not read as a leftover placeholder.</summary>
    private string SuggestName()
    {
        var item = Selected;
        if (item is null) return "My look";
        // The category loses its trailing s characters, so "Rifles" gives "My Rifle look". An ATV
        // gets "My ATV look".
        var kind = item.Item.Kind == SkinKind.Atv ? "ATV" : item.Item.Category.TrimEnd('s');
        return "My " + kind + " look";
    }

    /// <summary>Save the styling on screen as a preset, for the kind of item it
    /// was made on and the other one when it is on screen as well.</summary>
    public SkinPreset? SavePreset(string name)
    {
        // Styles are stored by role. The other side comes from the other pair member's draft when
        // that item's parts are cached; otherwise CrossKind derives it from this side. Add
        // receives the weapon-side roles before the ATV-side ones, swapped according to onAtv.
        if (_subject is null) return null;
        var byRole = RolesOf(_subject, CurrentRecipe());
        bool onAtv = _subject.Item.Kind == SkinKind.Atv;
        // The other half's draft, when its parts are known
        var other = new Dictionary<string, PartStyle>();
        if (_pair.TryGetValue(onAtv ? SkinKind.Weapon : SkinKind.Atv, out var pick)
            && _drafts.TryGetValue(pick.Item.Key, out var draft)
            && _roleCache.TryGetValue(pick.Item.Key, out var parts))
            other = RolesOf(parts, draft);
        if (other.Count == 0)
            // Cross over from the selected kind
            other = CrossKind(byRole, toAtv: !onAtv);
        var preset = _store.Add(name, onAtv ? other : byRole, onAtv ? byRole : other);
        _selectedPresetId = preset.Id;
        SavingPreset = false;
        RefreshPresets();
        Status = "Saved " + preset.Name + ".";
        return preset;
    }

    private static Dictionary<string, PartStyle> RolesOf(SkinSubject s, SkinRecipe r)
        => RolesOf(s.Parts, r);

    private static Dictionary<string, PartStyle> RolesOf(
        IReadOnlyList<SkinPartInfo> parts, SkinRecipe r)
    {
        // Keeps one style per role. Parts still in their original style are skipped, and when
        // several parts share a role, the first in part order wins because of TryAdd.
        var byRole = new Dictionary<string, PartStyle>();
        foreach (var p in parts)
        {
            var s = r.StyleOf(p.Key);
            if (!s.IsOriginal) byRole.TryAdd(p.Role, s.Clone());
        }
        return byRole;
    }

    /// <summary>Across the weapon / ATV divide, carrying a style to the role that
    /// corresponds best rather than dropping it.</summary>
    public static Dictionary<string, PartStyle> CrossKind(Dictionary<string, PartStyle> roles, bool toAtv)
    {
        // Take sets a target role from the first listed source role that is present, then stops;
        // if no source is present, the target stays unset. Example towards an ATV with only
        // receiver styled: frame and rims both take the receiver's style, while panels and details
        // stay empty. Each taken style is cloned.
        var r = new Dictionary<string, PartStyle>();
        void Take(string to, params string[] from)
        {
            foreach (var f in from)
                if (roles.TryGetValue(f, out var s)) { r[to] = s.Clone(); return; }
        }
        if (toAtv)
        {
            Take("panels", "furniture");
            Take("frame", "receiver", "barrel");
            Take("rims", "accents", "receiver");
            Take("details", "details");
        }
        else
        {
            Take("furniture", "panels");
            Take("receiver", "frame");
            Take("barrel", "frame");
            Take("accents", "rims");
            Take("details", "details");
        }
        return r;
    }

    public string PairLabel
    {
        get
        {
            _pair.TryGetValue(SkinKind.Weapon, out var weapon);
            _pair.TryGetValue(SkinKind.Atv, out var atv);
            // A missing member of the pair is shown as a prompt in its place.
            return (weapon?.Name ?? "pick a weapon") + " + " + (atv?.Name ?? "pick an ATV");
        }
    }

    /// <summary>Style the other half of the selected weapon / ATV pair with the
    /// preset on screen, so the two read as one machine.</summary>
    public async Task MatchPairAsync()
    {
        if (_catalog is not { } catalog) return;
        if (!_pair.TryGetValue(SkinKind.Weapon, out var weapon)
            || !_pair.TryGetValue(SkinKind.Atv, out var atv))
        { Status = "Pick a weapon and an ATV first: the pair is the last one you selected in each list."; return; }

        // The look to match: a chosen preset, else what this item is wearing now.
        SkinPreset look;
        if (SelectedPreset is { } chosen) look = chosen.Preset;
        else if (_subject is { } cur && !CurrentRecipe().IsOriginal)
        {
            // Only this item's side is known, so CrossKind derives the other side of the temporary
            // preset.
            var roles = RolesOf(cur, CurrentRecipe());
            bool onAtv = cur.Item.Kind == SkinKind.Atv;
            look = new SkinPreset
            {
                Name = "this look",
                Weapon = onAtv ? CrossKind(roles, toAtv: false) : roles,
                Atv = onAtv ? roles : CrossKind(roles, toAtv: true),
            };
        }
        else { Status = "Choose a preset (or style this item) first, then match the pair."; return; }

        // For each pair member, the parts are fetched and the look is mapped onto them by role.
        // The old recipe goes straight onto the item's undo stack, without PushUndo's merging, and
        // the draft is stored or dropped as SetDraft does. A read failure stops with a status
        // message.
        foreach (var row in new[] { weapon, atv })
        {
            IReadOnlyList<SkinPartInfo> parts;
            try { parts = await PartsOf(catalog, row.Item); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { Status = row.Name + " couldn't be read: " + ex.Message; return; }

            var recipe = new SkinRecipe();
            foreach (var p in parts)
            {
                var style = look.StyleFor(row.Item.Kind == SkinKind.Atv, p.Role);
                if (style is not null) recipe.Parts[p.Key] = style;
            }
            // An undo entry, so the match can be taken back per item
            if (!_undo.TryGetValue(row.Item.Key, out var stack))
                _undo[row.Item.Key] = stack = new Stack<SkinRecipe>();
            stack.Push(RecipeOf(row.Item.Key).Clone());
            _drafts[row.Item.Key] = recipe;
            if (!HasDraft(row.Item.Key)) _drafts.Remove(row.Item.Key);
            row.State = RowState(row.Item);
        }
        RefreshPartRows();
        RefreshState();
        SyncEditor();
        // The bake covers the subject on screen. The other member's new look is baked when that
        // item is selected and loaded.
        SchedulePreview(immediate: true);
        Status = $"Matched {weapon.Name} and {atv.Name} to {look.Name}. " +
                 "Previewing only: Apply puts both in the game.";
    }

    /// <summary>
    /// Uses the loaded subject first, then the cache. Only when neither has the item does it load
    /// the item on a worker thread at size 64 and keep just its parts.
    /// </summary>
    private async Task<IReadOnlyList<SkinPartInfo>> PartsOf(SkinCatalog catalog, SkinItem item)
    {
        if (_subject is { } cur && cur.Item.Key == item.Key)
            return _roleCache[item.Key] = cur.Parts;
        if (_roleCache.TryGetValue(item.Key, out var cached)) return cached;
        var parts = await Task.Run(() => SkinSubject.Load(catalog, item, 64).Parts);
        return _roleCache[item.Key] = parts;
    }

    // ------------------------- lighting and Before/After -------------------------

    public PreviewLighting Lighting
    {
        get => _lighting;
        set => Set(ref _lighting, value);
    }
    private PreviewLighting _lighting;

    public bool Compare
    {
        get => _compare;
        set => Set(ref _compare, value);
    }
    private bool _compare;

    public double CompareSplit
    {
        get => _split;
        set => Set(ref _split, value);
    }
    private double _split = 0.5;

    /// <summary>Incremented to point both preview cameras back home.</summary>
    public int ResetViewToken
    {
        get => _reset;
        set => Set(ref _reset, value);
    }
    private int _reset;

    // ---------------------------- apply and undo ----------------------------

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }
    private string _status = "";

    public string StateLabel { get; private set; } = "";

    public bool Busy
    {
        get => _busy;
        // ApplyAsync and RemoveAllAsync both return early while Busy is set, and their commands
        // are disabled by it, so these two installer operations do not overlap.
        private set { if (Set(ref _busy, value)) { ApplyCommand.Refresh(); RemoveAllCommand.Refresh(); } }
    }
    private bool _busy;

    public string SelectedLabel => Selected?.Name ?? "Nothing selected";

    public bool HasUnapplied => Selected is { } row && HasDraft(row.Item.Key);
    public string ApplyLabel
    {
        // Zero or one pending item reads plain Apply; two or more show the count.
        get { int n = PendingItems().Count; return n <= 1 ? "Apply" : $"Apply {n} items"; }
    }

    public string PendingLabel
    {
        get
        {
            int n = PendingItems().Count;
            return n <= 0 ? "" : n == 1 ? "1 item has unapplied changes"
                : $"{n} items have unapplied changes";
        }
    }

    public bool CanRestartGame => GameRunning();

    /// <summary>
    /// Chooses the selected item's label. A draft that equals the game's look over an applied skin
    /// gets its own wording, any other draft reads as unapplied, and with no draft the item reads
    /// as applied or as the game's own. It then announces the derived labels and rechecks each
    /// command whose predicate depends on drafts, manifest or selection.
    /// </summary>
    private void RefreshState()
    {
        if (Selected is { } row)
        {
            bool applied = _manifest.Applied.ContainsKey(row.Item.Key);
            StateLabel = HasDraft(row.Item.Key)
                ? (CurrentRecipe().IsOriginal && applied
                    ? "Unapplied: back to the game's look" : "Unapplied changes")
                : applied ? "Applied in game" : "Game's own look";
        }
        else StateLabel = "";
        OnPropertiesChanged(nameof(StateLabel), nameof(HasUnapplied), nameof(ApplyLabel),
            nameof(PendingLabel), nameof(SelectedLabel), nameof(CanRestartGame));
        ApplyCommand.Refresh();
        UndoCommand.Refresh();
        RestoreOriginalCommand.Refresh();
        RemoveAllCommand.Refresh();
        SavePresetCommand.Refresh();
        RestartGameCommand.Refresh();
    }

    public void Undo()
    {
        if (Selected is not { } row) return;
        if (!_undo.TryGetValue(row.Item.Key, out var stack) || stack.Count == 0) return;
        var recipe = stack.Pop();
        _drafts[row.Item.Key] = recipe;
        if (!HasDraft(row.Item.Key)) _drafts.Remove(row.Item.Key);
        row.State = RowState(row.Item);
        // Popping pushes no redo entry. Clearing the field makes the next drag start a new undo
        // entry instead of merging with one that was just undone.
        _lastPushField = "";
        RefreshPartRows();
        RefreshState();
        SyncEditor();
        SchedulePreview(immediate: true);
    }

    /// <summary>
    /// An empty recipe is the game's look. For an item never applied, SetDraft drops it as no
    /// change; for an applied item it stays as a draft for Apply to write.
    /// </summary>
    public void RestoreOriginal()
    {
        if (Selected is null) return;
        PushUndo("restore");
        SetDraft(new SkinRecipe());
        SyncEditor();
        Status = _manifest.Applied.ContainsKey(Selected.Item.Key)
            ? "Back to the game's look in the preview. Apply removes the skin from the game."
            : "Back to the game's look.";
    }

    /// <summary>Write every item with unapplied changes, or remove the skin when
    /// the one on screen has been put back to the game's own.</summary>
    public async Task<SkinApplyResult?> ApplyAsync()
    {
        // Drafts are cloned into a snapshot keyed by item before the worker starts, so edits made
        // during the apply do not change what is written. Status lines from the installer are
        // posted back through the dispatcher.
        var installer = _installer;
        if (installer is null || Busy) return null;
        var pending = PendingItems();
        // With nothing pending, the apply still runs when the installer reports stale output,
        // passing an empty change set.
        if (pending.Count == 0 && !installer.IsStale(_manifest)) return null;
        var changes = pending.ToDictionary(i => i, i => _drafts[i.Key].Clone());
        Busy = true;
        Status = "Applying…";
        try
        {
            var result = await Task.Run(() => installer.Apply(changes, LoadImage,
                s => Application.Current?.Dispatcher.BeginInvoke(() => Status = s)));
            _manifest = installer.Load();
            // A draft edited again during the apply differs from what was written, so it stays.
            foreach (var i in pending) if (_drafts.TryGetValue(i.Key, out var d) && d.Equals(changes[i])) _drafts.Remove(i.Key);
            foreach (var row in _all) row.State = RowState(row.Item);
            var names = changes.Keys.Select(i => i.Name).ToList();
            var what = names.Count == 1 ? names[0] : $"{names.Count} items";
            // At most three problems are shown.
            Status = result.Ok
                ? $"Applied {what}. {(GameRunning() ? "Restart the game to see it." : "It shows the next time the game starts.")}{LaunchNote()}"
                : "Applied with problems: " + string.Join(" ", result.Problems.Take(3));
            Notify?.Invoke(result.Ok ? "Skins applied: " + what : "Skins applied with problems");
            // What the game now wears becomes the Before of the item on screen.
            if (_subject is { } s && Selected?.Item.Key == s.Item.Key)
                BeforeTextures = _manifest.Applied.ContainsKey(s.Item.Key) ? AfterTextures : _original;
            return result;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status = "Apply failed: " + ex.Message;
            Log.Error("Skins: apply failed", ex);
            return null;
        }
        finally { Busy = false; RefreshState(); }
    }

    /// <summary>
    /// Discards every draft as well as the applied skins, then reloads the item on screen so its
    /// Before and After textures drop any applied recipe.
    /// </summary>
    private async Task RemoveAllAsync()
    {
        var installer = _installer;
        if (installer is null || Busy) return;
        Busy = true;
        Status = "Removing every skin…";
        try
        {
            var result = await Task.Run(installer.RemoveAll);
            _manifest = installer.Load();
            _drafts.Clear();
            foreach (var row in _all) row.State = RowState(row.Item);
            Status = result.Ok
                ? $"All skins removed ({result.Removed} files). The game's own looks apply after a restart."
                : "Removed with problems: " + string.Join(" ", result.Problems.Take(3));
            if (Selected is { } row2) _ = LoadSubjectAsync(row2);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status = "Removing failed: " + ex.Message;
            Log.Error("Skins: remove all failed", ex);
        }
        finally { Busy = false; RefreshState(); }
    }

    /// <summary>theHunter launched without <c>-dropzone=</c> reads nothing else.</summary>
    public bool DropzoneOff
    {
        get => _dropzoneOff;
        private set => Set(ref _dropzoneOff, value);
    }
    private bool _dropzoneOff;

    /// <summary>
    /// Empty when no game folder is known.
    /// </summary>
    public string LaunchOptions
        => _gameDir is null ? "" : DropzoneLaunch.Required(_gameDir);

    private string LaunchNote()
        => DropzoneOff
            ? " The running game wasn't started with the mod launch options, so it won't load skins: see the note above."
            : "";

    private void CheckLaunchOptions()
    {
        try
        {
            // Only the first matching process decides. With no game running, or when its command
            // line can't be read, DropzoneOff falls back to false and no warning shows.
            foreach (var p in Process.GetProcessesByName(LiveGame.ProcessName))
                using (p)
                {
                    DropzoneOff = !DropzoneLaunch.ReadsDropzone(ProcessInfo.CommandLine(p.Id));
                    return;
                }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        DropzoneOff = false;
    }

    /// <summary>
    /// Process handles are disposed at once, since only the count is used.
    /// </summary>
    private static bool GameRunning()
    {
        try
        {
            var running = Process.GetProcessesByName(LiveGame.ProcessName);
            foreach (var p in running) p.Dispose();
            return running.Length > 0;
        }
        catch (InvalidOperationException) { return false; }
    }

    // ------------------------------- thumbnails -------------------------------

    private CancellationTokenSource? _thumbs;

    /// <summary>
    /// A token source that has not been cancelled makes this return, so a second pass never starts
    /// alongside the first. After SetVisible cancels it, the next visit starts a pass over only the
    /// rows still without a thumbnail.
    /// </summary>
    private void StartThumbnails()
    {
        if (!MakeThumbnails || _thumbs is { IsCancellationRequested: false }
            || _catalog is not { } catalog) return;
        _thumbs = new CancellationTokenSource();
        var cts = _thumbs;
        var rows = _all.Where(r => r.Thumb is null).ToList();
        if (rows.Count == 0) return;
        // Captured here, on the calling UI thread, so the worker can post each finished thumbnail
        // back to it.
        var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // Cached PNGs live under a folder named for the game version, so thumbnails are rendered
        // afresh after a game update.
        string folder = Path.Combine(AppPaths.Root, "cache", "skin-thumbs",
            SkinCatalog.GameVersion(catalog.GameDir));
        var thread = new Thread(() =>
        {
            // ATV rows are rendered before weapon rows.
            foreach (var row in rows.OrderBy(r => r.Item.Kind == SkinKind.Atv ? 0 : 1))
            {
                if (cts.IsCancellationRequested) return;
                try
                {
                    string cached = Path.Combine(folder, row.Item.Key + ".png");
                    BitmapSource img;
                    if (File.Exists(cached))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(cached);
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        img = bmp;
                    }
                    else
                    {
                        var subject = SkinSubject.Load(catalog, row.Item, 256);
                        var scene = SkinScene.Build(subject);
                        var textures = subject.Sets.Select(s => s.PreviewDif is { } d
                            ? (ImageSource)SkinScene.Bitmap(d) : null!).ToList();
                        // New snapshots are rendered at 176×88 and also written to the cache as
                        // PNG. A cached file is read fully with OnLoad and frozen, so the UI
                        // thread can use it.
                        img = SkinPreview.Snapshot(scene, textures, 176, 88);
                        Directory.CreateDirectory(folder);
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(img));
                        using var stream = File.Create(cached);
                        encoder.Save(stream);
                    }
                    dispatcher.BeginInvoke(() => row.Thumb = img);
                }
                catch (Exception ex)
                {
                    // Only this row lacks its picture; the rest go on
                    Log.Warn("Skins: no thumbnail for " + row.Item.Key + ": " + ex.Message);
                }
            }
        })
        { IsBackground = true, Name = "Skin thumbnails", Priority = ThreadPriority.BelowNormal };
        // Rendering the snapshots needs an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    // -------------------------------- names --------------------------------

    public static string FinishName(SkinFinish f) => f switch
    {
        SkinFinish.Original => "Original",
        SkinFinish.Matte => "Matte polymer",
        SkinFinish.Satin => "Satin",
        SkinFinish.Gloss => "Gloss",
        SkinFinish.Metallic => "Metallic",
        SkinFinish.Brushed => "Brushed metal",
        SkinFinish.Chrome => "Chrome",
        SkinFinish.Blued => "Blued steel",
        SkinFinish.Walnut => "Walnut",
        SkinFinish.Carbon => "Carbon fibre",
        SkinFinish.Leather => "Leather",
        SkinFinish.Candy => "Candy",
        SkinFinish.Pearl => "Pearl",
        SkinFinish.HighGloss => "High gloss",
        SkinFinish.Neon => "Neon",
        _ => f.ToString(),
    };

    private static string FinishHint(SkinFinish f) => f switch
    {
        SkinFinish.Original => "The game's own surface",
        SkinFinish.Matte => "Flat, no shine",
        SkinFinish.Satin => "A soft sheen",
        SkinFinish.Gloss => "Painted, shiny",
        SkinFinish.Metallic => "Metal-flake paint",
        SkinFinish.Brushed => "Bare metal with fine lines",
        SkinFinish.Chrome => "Polished, mirror-like metal",
        SkinFinish.Blued => "Dark, oiled steel",
        SkinFinish.Walnut => "Wood grain",
        SkinFinish.Carbon => "Woven carbon",
        SkinFinish.Leather => "Pebbled leather",
        SkinFinish.Candy => "Deep colour under a clear coat, with fine flake",
        SkinFinish.Pearl => "Soft pearlescent sheen",
        SkinFinish.HighGloss => "Wet-look gloss, like a mirror",
        SkinFinish.Neon => "Fluorescent: the colour turned up as bright as it goes",
        _ => "",
    };

    /// <summary>
    /// Replaces each character not allowed in file names with '-', and uses "skin" when there is no
    /// name.
    /// </summary>
    private static string Safe(string? name) =>
        string.Concat((name ?? "skin").Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));

    /// <summary>
    /// Each command is built in the constructor with its action and, where given, a can-execute
    /// predicate. The view model calls Refresh on the commands whose predicates read state it has
    /// just changed.
    /// </summary>
    public RelayCommand SelectCategoryCommand { get; }
    public RelayCommand SelectPartCommand { get; }
    public RelayCommand SwatchCommand { get; }
    public RelayCommand OwnColorCommand { get; }
    public RelayCommand FinishCommand { get; }
    public RelayCommand PatternCommand { get; }
    public RelayCommand ImportPatternCommand { get; }
    public RelayCommand ExportTemplateCommand { get; }
    public RelayCommand ImportTextureCommand { get; }
    public RelayCommand ClearTextureCommand { get; }
    public RelayCommand ResetViewCommand { get; }
    public RelayCommand LightingCommand { get; }
    public RelayCommand UsePresetCommand { get; }
    public RelayCommand FavoriteCommand { get; }
    public RelayCommand RenamePresetCommand { get; }
    public RelayCommand CommitRenameCommand { get; }
    public RelayCommand DuplicatePresetCommand { get; }
    public RelayCommand DeletePresetCommand { get; }
    public RelayCommand SavePresetCommand { get; }
    public RelayCommand ConfirmSavePresetCommand { get; }
    public RelayCommand CancelSavePresetCommand { get; }
    public RelayCommand MatchPairCommand { get; }
    public RelayCommand ApplyCommand { get; }
    public RelayCommand UndoCommand { get; }
    public RelayCommand RestoreOriginalCommand { get; }
    public RelayCommand RemoveAllCommand { get; }
    public RelayCommand RestartGameCommand { get; }
    public RelayCommand CopyLaunchOptionsCommand { get; }
}
