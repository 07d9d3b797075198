using System.Windows.Media.Imaging;
using Deadeye.GameData;

namespace Deadeye.Controls;

/// The retail map picture for a reserve: a low detail world image and, on top
/// of it, tiles in finer detail.
///
/// The pictures live in the retail archives, so the overview shows the real
/// map rather than a guess at it. Tiles load when they are asked for, so even
/// the richer reserves stay quick to open.
public sealed class MapImagery
{
    const int MaxTiles = 64;
    readonly System.Windows.Threading.Dispatcher _ui;
    BitmapSource? _world;
    bool _worldRequested;

    /// The data folder the pictures are read from.
    public string GameDir { get; }
    /// <summary>
    /// _tiles and _recent hold the same keys, most recent first; _loading holds reads still in
    /// flight.
    /// </summary>
    readonly Dictionary<(int Level, int Index), BitmapSource> _tiles = new();
    readonly LinkedList<(int, int)> _recent = new();
    readonly HashSet<(int, int)> _loading = new();

    MapImagery(string gameDir, int reserve, MapBounds bounds, MapBounds playArea)
    {
        GameDir = gameDir; Reserve = reserve; Bounds = bounds; PlayArea = playArea;
        // Load completions come back on this dispatcher, so the instance should be created on the
        // UI thread.
        _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    }

    public int Reserve { get; }
    public MapBounds Bounds { get; }
    /// The play area of the reserve.
    public MapBounds PlayArea { get; }

    /// Some imagery finished loading, so the map should repaint.
    public event Action? Changed;

    public static MapImagery? Create(string? gameDir, int reserve, Domain.Vec2? known)
    {
        if (gameDir is null || reserve < 0) return null;
        var bounds = ReserveMaps.Bounds(reserve, known);
        return bounds is null ? null : new MapImagery(gameDir, reserve, bounds, ReserveMaps.PlayArea(reserve));
    }

    /// The whole map, for the overview and for anywhere too small to afford
    /// tiles. It is quick to read, so it loads when first asked for.
    public BitmapSource? World
    {
        get
        {
            if (!_worldRequested)
            {
                // Set before the read starts, so repeated reads start no second load; a failure is
                // not retried.
                _worldRequested = true;
                // On failure Changed fires here, since Load fires it only on success, so the map
                // is told either way.
                Load(() => ReserveMaps.WorldMapPath(Reserve), bmp => { _world = bmp; WorldFailed = bmp is null; if (bmp is null) Changed?.Invoke(); });
            }
            return _world;
        }
    }

    /// The tile at one level and index, or null while it is being read. Reads
    /// happen off the UI thread and the picture appears once decoded. Only the
    /// most recently used tiles are kept.
    public BitmapSource? Tile(int level, int index)
    {
        var key = (level, index);
        if (_tiles.TryGetValue(key, out var ready))
        {
            // Least recently used goes first, not the oldest arrived.
            _recent.Remove(key); _recent.AddFirst(key);
            return ready;
        }
        // Add returns false while this tile is in flight, so each tile is read only once at a
        // time.
        if (_loading.Add(key))
            Load(() => ReserveMaps.TilePath(Reserve, level, index), b =>
            {
                _loading.Remove(key);
                // A failed read is stored as null too, so it is not read again until it is
                // evicted.
                _tiles[key] = b;
                _recent.AddFirst(key);
                // With 64 kept, the 65th tile drops whichever was touched least recently.
                while (_recent.Count > MaxTiles) { _tiles.Remove(_recent.Last!.Value); _recent.RemoveLast(); }
            });
        return null;
    }

    /// What is already on hand for a level and index, and nothing is loaded for
    /// it. The picture shown while the real one is being read.
    public BitmapSource? Cached(int level, int index) =>
        _tiles.TryGetValue((level, index), out var b) ? b : null;

    public bool WorldFailed { get; private set; }
    /// Whether something is still being read, during which it is worth looking again.
    public bool Busy => _loading.Count > 0 || (_worldRequested && _world is null && !WorldFailed);

    void Load(Func<string> path, Action<BitmapSource?> done)
    {
        Task.Run(() =>
        {
            try
            {
                byte[]? file = GameArchives.Shared(GameDir).Read(path());
                if (file is null) return null;
                var bitmap = AvalancheTexture.Decode(file, 0);
                var source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, bitmap.Bgra, bitmap.Width * 4);
                source.Freeze();  // so it can be handed back to the UI thread
                return source;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
            {
                Core.Log.Warn($"Map imagery: {path()} not loaded ({ex.Message})");
                return null;
            }
        }).ContinueWith(t =>
        {
            // Any other exception leaves the task faulted; it still counts as no picture, so done
            // runs and _loading is cleared.
            var bmp = t.IsCompletedSuccessfully ? t.Result : null;
            _ui.BeginInvoke(new Action(() => { done(bmp); if (bmp is not null) Changed?.Invoke(); }));
        }, TaskScheduler.Default);
    }
}
