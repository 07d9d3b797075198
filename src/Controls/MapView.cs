/*
 * Draws an interactive top-down map of a hunting reserve from a session's snapshot: map art, grid,
 * need zones, herds, live animals, tracks, pins, saved spots and the player, with a legend and HUD
 * on top. Rendering and hit testing both go through one world-to-screen transform built from
 * _center, _extent and _zoom, so any change to those fields must be followed by a repaint. Session
 * events and the Animals collection drive RebuildHerds, which regroups animals into HerdMarker
 * entries. OnRender, hover, click activation and the automation peer all read those entries.
 * Mouse, wheel and keys pan and zoom the view, left clicks select through the session, and the
 * right-click menu passes world points or animals to commands bound by the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.Interop;
using Deadeye.ViewModels;

namespace Deadeye.Controls;

public sealed class MapView : FrameworkElement
{
    /// <summary>
    /// Setting Session runs OnSessionChanged, which moves the event subscriptions to the new
    /// session and then reloads imagery, refits and rebuilds the herds.
    /// </summary>
    public static readonly DependencyProperty SessionProperty =
        DependencyProperty.Register(nameof(Session), typeof(HuntSession), typeof(MapView),
            new PropertyMetadata(null, OnSessionChanged));

    /// <summary>
    /// When set, this feed replaces the snapshot's animal list as the source of herd markers.
    /// OnAnimalsChanged follows it only when it implements INotifyCollectionChanged.
    /// </summary>
    public static readonly DependencyProperty AnimalsProperty =
        DependencyProperty.Register(nameof(Animals), typeof(IEnumerable), typeof(MapView),
            new PropertyMetadata(null, OnAnimalsChanged));

    /// <summary>
    /// ShowZones and ShowLabels use AffectsRender, so toggling them only repaints. The zone-aware
    /// herd offset and the label rules are worked out again on every render.
    /// </summary>
    public static readonly DependencyProperty ShowZonesProperty =
        DependencyProperty.Register(nameof(ShowZones), typeof(bool), typeof(MapView),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowLabelsProperty =
        DependencyProperty.Register(nameof(ShowLabels), typeof(bool), typeof(MapView),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// A GameDir change calls RefreshImagery directly. That method keeps the current imagery when
    /// neither the folder (compared case-insensitively) nor the reserve has changed.
    /// </summary>
    public static readonly DependencyProperty GameDirProperty =
        DependencyProperty.Register(nameof(GameDir), typeof(string), typeof(MapView),
            new PropertyMetadata(null, (d, _) => ((MapView)d).RefreshImagery()));

    /// <summary>
    /// Null when MapImagery.Create returned nothing. While set, its Changed event is subscribed to
    /// InvalidateVisual, and RefreshImagery detaches it before replacing it.
    /// </summary>
    private MapImagery? _imagery;

    // Teleport requests go to whatever window owns the map.
    public static readonly DependencyProperty TeleportCommandProperty =
        DependencyProperty.Register(nameof(TeleportCommand), typeof(ICommand), typeof(MapView));

    /// <summary>
    /// Like TeleportCommand, AreaCommand gets the clicked world point (a Vec2) as its parameter,
    /// both for CanExecute and for Execute.
    /// </summary>
    public static readonly DependencyProperty AreaCommandProperty =
        DependencyProperty.Register(nameof(AreaCommand), typeof(ICommand), typeof(MapView));

    /// <summary>
    /// GoToAnimalCommand and BringAnimalCommand get the LiveAnimalMarker under the cursor as their
    /// parameter, not a world point.
    /// </summary>
    public static readonly DependencyProperty GoToAnimalCommandProperty =
        DependencyProperty.Register(nameof(GoToAnimalCommand), typeof(ICommand), typeof(MapView));

    public static readonly DependencyProperty BringAnimalCommandProperty =
        DependencyProperty.Register(nameof(BringAnimalCommand), typeof(ICommand), typeof(MapView));

    public ICommand? TeleportCommand
    {
        get => (ICommand?)GetValue(TeleportCommandProperty);
        set => SetValue(TeleportCommandProperty, value);
    }

    /// <summary>
    /// Returns false when no command is bound. DrawHud uses it to decide whether the cursor readout
    /// offers the teleport hint.
    /// </summary>
    internal bool CanTeleportTo(Vec2 world) => TeleportCommand?.CanExecute(world) ?? false;

    public ICommand? AreaCommand
    {
        get => (ICommand?)GetValue(AreaCommandProperty);
        set => SetValue(AreaCommandProperty, value);
    }

    public ICommand? GoToAnimalCommand
    {
        get => (ICommand?)GetValue(GoToAnimalCommandProperty);
        set => SetValue(GoToAnimalCommandProperty, value);
    }

    public ICommand? BringAnimalCommand
    {
        get => (ICommand?)GetValue(BringAnimalCommandProperty);
        set => SetValue(BringAnimalCommandProperty, value);
    }

    /// <summary>Right-click menu: go to or bring a live animal, teleport here, or change the herds.</summary>
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        // The world point under the click is computed once. Menu items built without an explicit
        // argument send this value to their command.
        var world = ToWorld(e.GetPosition(this));
        var menu = new ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };

        // Builds one menu item. The command and argument are captured in the click handler, and
        // CanExecute is checked again on click, so a command that stopped being available while
        // the menu was open is skipped rather than executed.
        void item(string header, string id, ICommand? cmd, object? arg = null)
        {
            var mi = new MenuItem { Header = header };
            AutomationProperties.SetAutomationId(mi, id);
            // A null arg means "use the clicked world point". The animal items pass the
            // LiveAnimalMarker instead.
            var a = arg ?? world;
            mi.Click += (_, _) => { if (cmd!.CanExecute(a)) cmd.Execute(a); };
            menu.Items.Add(mi);
        }

        // Zoom onto a live animal, aimed so you see it but don't walk into it.
        var hitAnimal = HitTestLiveAnimal(e.GetPosition(this));
        // HitTestLiveAnimal only finds animals within 9 px of the cursor. The distance suffix is
        // added only when the player's position is known.
        if (hitAnimal is not null && GoToAnimalCommand is { } gt && gt.CanExecute(hitAnimal))
            item($"Go to this {hitAnimal.Name} (60 m short of it){(Session?.Me is { } here ? " · " + Units.Distance(hitAnimal.At.DistanceTo(here)) + " away" : "")}",
                 "Map.GoToAnimal", gt, hitAnimal);

        // This item is offered independently of the go-to item, so either, both or neither may
        // appear, depending on each command's CanExecute for that animal.
        if (HitTestLiveAnimal(e.GetPosition(this)) is { } beast && BringAnimalCommand is { } bt &&
            bt.CanExecute(beast))
            item($"Bring this {beast.Name} to you (25 m away)", "Map.BringAnimal", bt, beast);

        // CanExecute is asked with the world point before the item is added, so a host can refuse
        // points, for example outside the reserve, and the item is simply left out.
        if (TeleportCommand is { } tp && tp.CanExecute(world))
            item($"Teleport here{(Session?.Me is { } me ? " · " + Units.Distance(world.DistanceTo(me)) : "")}",
                 "Map.TeleportHere", tp);

        if (AreaCommand is { } ar && ar.CanExecute(world))
            item("Change herds near here…", "Map.ChangeHerdsHere", ar);

        // The menu opens and the event is marked handled only when at least one item exists, so no
        // empty menu appears and an unused right-click stays unhandled.
        if (menu.Items.Count > 0)
        {
            menu.IsOpen = true;
            e.Handled = true;
        }
        // The base handler runs whether or not a menu opened.
        base.OnMouseRightButtonUp(e);
    }

    public HuntSession? Session
    {
        get => (HuntSession?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    /// <summary>
    /// Optional animal feed. Provide this for a filtered board view; leave it unset to follow the full
    /// retained snapshot. The collection must notify on changes when callers replace it in place.
    /// </summary>
    public IEnumerable? Animals
    {
        get => (IEnumerable?)GetValue(AnimalsProperty);
        set => SetValue(AnimalsProperty, value);
    }

    public bool ShowZones
    {
        get => (bool)GetValue(ShowZonesProperty);
        set => SetValue(ShowZonesProperty, value);
    }

    public bool ShowLabels
    {
        get => (bool)GetValue(ShowLabelsProperty);
        set => SetValue(ShowLabelsProperty, value);
    }

    /// <summary>theHunter install folder (Steam) or null — the map draws without it.</summary>
    public string? GameDir
    {
        get => (string?)GetValue(GameDirProperty);
        set => SetValue(GameDirProperty, value);
    }

    /// <summary>Map-art state, or null when there is none for this install and reserve.</summary>
    public MapImagery? Imagery => _imagery;

    /// <summary>
    /// At zoom 1 the shorter side of the control shows _extent metres. Zoom 0.5 shows twice that,
    /// and zoom 24 shows a twenty-fourth of it.
    /// </summary>
    public const double MinZoom = 0.5, MaxZoom = 24;

    /// <summary>
    /// _center is the world point drawn at the middle of the control. The starting extent of 4000 m
    /// matches the no-data fallback in FitToData.
    /// </summary>
    private Vec2 _center;
    private double _extent = 4000;
    /// <summary>
    /// Kept between MinZoom and MaxZoom by ZoomBy and GlideTo. FitToData resets it to 1.
    /// </summary>
    private double _zoom = 1;

    /// <summary>
    /// _mouseDown is the press point and is null when no left button is held. _panStartCenter is
    /// the centre at press time. _panning turns true only past the 4 px drag threshold. _mouse
    /// feeds the HUD readout, and _hover holds the last object found under the pointer.
    /// </summary>
    private Point? _mouseDown;
    private Vec2 _panStartCenter;
    private bool _panning;
    private Point? _mouse;
    private object? _hover;

    /// <summary>
    /// RebuildHerds replaces this list as a whole rather than editing it in place.
    /// </summary>
    private List<HerdMarker> _herdMarkers = new();

    // Zoom glide
    private Vec2 _animFrom, _animTo;
    /// <summary>
    /// GlideTo records the start and end of the centre and zoom. OnGlideFrame interpolates between
    /// them by time since _animStart.
    /// </summary>
    private double _zoomFrom, _zoomTo;
    private DateTime _animStart;
    /// <summary>
    /// Guards the Rendering subscription, so OnGlideFrame is attached at most once however often
    /// GlideTo is called.
    /// </summary>
    private bool _animating;
    private static readonly TimeSpan GlideTime = TimeSpan.FromMilliseconds(380);

    /// <summary>
    /// Set when a fit is asked for before the control has a width. The SizeChanged handler then
    /// does that fit once.
    /// </summary>
    private bool _fitPending = true;

    // Selected-herd pulse
    private readonly AnimationClock _pulseRadius;
    /// <summary>
    /// Animated, so it is not frozen. Its opacity fades over the same 1.6 s period as the radius
    /// grows.
    /// </summary>
    private readonly SolidColorBrush _pulseBrush;
    /// <summary>
    /// Created on the first render that has a selected herd, then reused.
    /// </summary>
    private Pen? _pulsePen;

    /// <summary>
    /// Maps a species name to its palette brush. AssignSpeciesColours clears and refills it on
    /// every RebuildHerds.
    /// </summary>
    private readonly Dictionary<string, Brush> _speciesBrush = new();

    public MapView()
    {
        // The radius grows from 7 to 26 px every 1.6 s with an ease-out curve, repeating forever.
        var pulse = new DoubleAnimation(7, 26, TimeSpan.FromSeconds(1.6))
        {
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        // CreateClock gives a running AnimationClock that DrawEllipse accepts for the radius,
        // unlike a plain animation.
        _pulseRadius = pulse.CreateClock();
        _pulseBrush = CreatePulseBrush();

        // ClipToBounds keeps glyphs and tiles drawn past the edges from spilling outside the
        // control. Linear scaling smooths map tiles drawn at scales that are not whole numbers.
        ClipToBounds = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Linear);
        // Focusable, together with Focus() on a left press, lets the key handler zoom and refit
        // after the map is clicked.
        Focusable = true;

        // The transform depends on ActualWidth and ActualHeight, so every size change repaints.
        // The first size over 1 px also runs a fit that was put off earlier.
        SizeChanged += (_, _) =>
        {
            if (_fitPending && ActualWidth > 1)
            {
                _fitPending = false;
                FitToData(animate: false);
            }
            InvalidateVisual();
        };

        // A glide left running when the view leaves the visual tree kept firing
        // Rendering forever.
        Unloaded += (_, _) => StopGlide();
    }

    /// <summary>
    /// Read-only view of the current zoom factor, which is also reported in DescribeState.
    /// </summary>
    public double Zoom => _zoom;

    /// <summary>
    /// Pixels per metre. Example: on an 800x600 control with extent 4000 at zoom 1, Scale is
    /// 600/4000 = 0.15; at zoom 2 it is 0.3. Math.Max(1, ...) keeps it above zero before layout, so
    /// ToWorld never divides by zero.
    /// </summary>
    private double Scale => Math.Max(1, Math.Min(ActualWidth, ActualHeight)) / _extent * _zoom;

    /// <summary>
    /// World X maps right and world Y maps down on screen, both relative to _center. Example:
    /// centre (1000, 2000), Scale 0.15, an 800x600 control: world (1200, 2000) lands at
    /// (200*0.15+400, 300) = (430, 300).
    /// </summary>
    public Point ToScreen(Vec2 w) => new(
        (w.X - _center.X) * Scale + ActualWidth / 2,
        (w.Y - _center.Y) * Scale + ActualHeight / 2);

    /// <summary>
    /// The exact inverse of ToScreen. Hit testing, zoom anchoring and the HUD readout all rely on
    /// the two staying in agreement.
    /// </summary>
    public Vec2 ToWorld(Point p) => new(
        (p.X - ActualWidth / 2) / Scale + _center.X,
        (p.Y - ActualHeight / 2) / Scale + _center.Y);

    /// <summary>Metres across the viewport at the current zoom — what LOD keys off.</summary>
    private double MetresAcross => Math.Max(1, Math.Min(ActualWidth, ActualHeight)) / Scale;

    /// <summary>Keeps the view centre within the map art.</summary>
    private Vec2 ClampCenter(Vec2 c)
    {
        // The art is square, so both axes are clamped to a span starting at Bounds' left and top.
        // Without imagery the centre is unrestricted.
        var b = _imagery?.Bounds;
        return b is null
            ? c
            : new Vec2(
                Math.Clamp(c.X, b.Left, b.Left + b.Span),
                Math.Clamp(c.Y, b.Top, b.Top + b.Span));
    }

    /// <summary>
    /// The old session is unsubscribed before the new one is subscribed, so a replaced session no
    /// longer repaints or recentres this control.
    /// </summary>
    private static void OnSessionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var v = (MapView)d;
        if (e.OldValue is HuntSession old)
        {
            old.SceneChanged -= v.OnScene;
            old.CenterRequested -= v.OnCenterRequested;
            old.SnapshotReplaced -= v.OnSnapshot;
        }
        if (e.NewValue is HuntSession nw)
        {
            nw.SceneChanged += v.OnScene;
            nw.CenterRequested += v.OnCenterRequested;
            nw.SnapshotReplaced += v.OnSnapshot;
        }
        // Runs even when the new value is null, which resets imagery and herds and refits against
        // an empty set.
        v.OnSnapshot();
    }

    /// <summary>
    /// Only notifying collections are followed. A plain IEnumerable is read once here and again
    /// whenever something else calls RebuildHerds.
    /// </summary>
    private static void OnAnimalsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var v = (MapView)d;
        if (e.OldValue is INotifyCollectionChanged old)
            old.CollectionChanged -= v.OnAnimalsCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged nw)
            nw.CollectionChanged += v.OnAnimalsCollectionChanged;
        // Rebuilds even when the new feed does not notify, so the initial contents always show.
        v.RebuildHerds();
    }

    private void OnAnimalsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        RebuildHerds();

    /// <summary>
    /// theHunter threw the world away and brought up another — fit the new ground once per reserve.
    /// </summary>
    private int? _fittedReserve;

    /// <summary>
    /// Imagery is refreshed first because FitToData reads its PlayArea. RefreshImagery may already
    /// have set _fittedReserve, so the check below does not fit the same reserve twice. A null
    /// session gives a null reserve, which also counts as a new reserve.
    /// </summary>
    private void OnSnapshot()
    {
        RefreshImagery();

        // Example: moving from reserve 3 to reserve 5 with art available, RefreshImagery has
        // already fitted and set _fittedReserve to 5, so this branch sees no change and skips a
        // second fit. Without art it stays at 3 and the fit happens here.
        var reserve = Session?.Snapshot.ReserveIndex;
        if (reserve != _fittedReserve)
        {
            _fittedReserve = reserve;
            // Before the first layout, ActualWidth is 0 and the fit is put off until SizeChanged.
            if (ActualWidth > 1) FitToData(animate: false);
            else _fitPending = true;
        }

        // Herds are rebuilt last, after imagery and fit, from the snapshot that was just replaced.
        RebuildHerds();
    }

    /// <summary>
    /// No session maps to reserve -1. The early return keeps the existing imagery object, and
    /// whatever tiles it holds, when the reserve and folder are unchanged.
    /// </summary>
    private void RefreshImagery()
    {
        var sess = Session;
        int reserve = sess?.Snapshot.ReserveIndex ?? -1;

        if (_imagery is { } have && have.Reserve == reserve && string.Equals(have.GameDir, GameDir,
                StringComparison.OrdinalIgnoreCase))
            return;

        // Detaching first stops the replaced imagery from still repainting this control when its
        // tiles arrive.
        if (_imagery is not null) _imagery.Changed -= InvalidateVisual;

        // Before the player's position is known, the first zone is enough to choose the reserve.
        var onSite = sess?.Me ?? sess?.Snapshot.Zones.Select(z => (Vec2?)z.Position).FirstOrDefault();
        // May return null; the next line handles that case.
        _imagery = MapImagery.Create(GameDir, reserve, onSite);
        // Without art the control repaints so the HUD status updates, and _fittedReserve is left
        // alone so OnSnapshot fits to the data points instead.
        if (_imagery is null) { InvalidateVisual(); return; }

        // Tile bytes land on a background thread; the canvas only needs repainting.
        _imagery.Changed += InvalidateVisual;
        // Marks this reserve as fitted, so the following check in OnSnapshot does not fit it
        // again.
        _fittedReserve = reserve;

        // Before the first layout ActualWidth is still 0; fit once the control has a size.
        if (ActualWidth > 1) FitToData(animate: false);
        else _fitPending = true;
    }

    /// <summary>
    /// Repaints and resets the automation peer's child cache, because marker positions or the
    /// marker set may have changed.
    /// </summary>
    private void OnScene()
    {
        InvalidateVisual();
        UIElementAutomationPeer.FromElement(this)?.ResetChildrenCache();
    }

    /// <summary>
    /// A centring request from the session becomes a glide. GlideTo will not zoom out unless
    /// forced, and this call does not force it.
    /// </summary>
    private void OnCenterRequested(Vec2 target, double? zoom) => GlideTo(target, zoom);

    /// <summary>
    /// Colours are assigned first because the herd glyphs and legend read _speciesBrush. The source
    /// is the Animals feed (only its AnimalRecord items), else the snapshot's animals, else
    /// nothing. Animals whose herd has no location are dropped. Each herd's Best is its lowest-Rank
    /// animal among those shown.
    /// </summary>
    private void RebuildHerds()
    {
        AssignSpeciesColours();

        var animals = Animals?.OfType<AnimalRecord>() ??
                      Session?.Snapshot.Animals ??
                      Enumerable.Empty<AnimalRecord>();
        _herdMarkers = animals
            .Where(a => a.Herd.Location.HasValue)
            .GroupBy(a => a.Herd)
            .Select(g =>
            {
                var animalsInHerd = g.ToList();
                return new HerdMarker(g.Key, g.Key.Location!.Value, animalsInHerd, animalsInHerd.OrderBy(a => a.Rank).First());
            })
            .ToList();
        // A second pass groups markers that share an exact position and orders each group by shown
        // animal count, largest first. Example: herds of 5, 2 and 8 at one point get Fan 1, 2 and
        // 0 respectively, all with FanOf 3.
        _herdMarkers = _herdMarkers
            .GroupBy(m => m.Position)
            .SelectMany(g => g.OrderByDescending(m => m.Animals.Count)
                              .Select((m, i) => m with { Fan = i, FanOf = g.Count() }))
            .ToList();
        // OnScene both repaints and refreshes the automation tree, so the peer sees the new
        // markers.
        OnScene();
    }

    /// <summary>What the view should be able to see — zones, you, pins — never the herds.</summary>
    private IEnumerable<Vec2> DataPoints()
    {
        // No session yields nothing, so FitToData falls back to the default frame.
        if (Session is not { } s) yield break;
        foreach (var z in s.Snapshot.Zones) yield return z.Position;
        if (s.Me is { } me) yield return me;
        foreach (var p in s.Pins) yield return p.Position;
    }

    /// <summary>
    /// Sets _extent and resets zoom to 1. A glide is used only when animate is true.
    /// </summary>
    public void FitToData(bool animate = true)
    {
        var pts = DataPoints().ToList();

        // Frame the whole reserve when we have its art; otherwise the bounding box of what's known.
        Vec2 center;
        double extent;
        // With art available, the whole play area is framed, 2% wider than its span for a small
        // margin: a span of 8000 m gives an extent of 8160 m.
        if (_imagery?.PlayArea is { } rv)
        {
            center = new Vec2(rv.Left + rv.Span / 2, rv.Top + rv.Span / 2);
            extent = rv.Span * 1.02;
        }
        else if (pts.Count == 0)
        {
            // Nothing known and no art: centre on the origin with the same 4000 m extent the field
            // starts with.
            center = new Vec2(0, 0);
            extent = 4000;
        }
        else
        {
            // The bounding box of zones, player and pins. The second pair holds Vec2.Y, which the
            // HUD readout labels Z.
            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
            double minZ = pts.Min(p => p.Y), maxZ = pts.Max(p => p.Y);
            center = new Vec2((minX + maxX) / 2, (minZ + maxZ) / 2);

            // The smaller screen dimension is what scales the world — fit against whichever
            // side is short or the extremes sit outside the control at either aspect ratio.
            double aspect = Math.Max(1, ActualWidth) / Math.Max(1, ActualHeight);
            double spanX = maxX - minX, spanZ = maxZ - minZ;
            // Example: a 1200x600 control (aspect 2) with points spanning 6000 m in X and 1000 m
            // in Z: across = 1000, along = 3000, extent = 3750. Scale is then 600/3750 = 0.16, and
            // the X span becomes 960 px, within the 1200 px width.
            double across = aspect >= 1 ? spanZ : spanZ * aspect;
            double along = aspect >= 1 ? spanX / aspect : spanX;
            // The 1500 m floor stops a single point or a tight cluster from filling the screen at
            // extreme magnification. The 1.25 factor leaves a border around the outermost points.
            extent = Math.Max(1500, Math.Max(across, along) * 1.25);
        }
        _extent = extent;
        // force lets the glide return to zoom 1 even from a closer zoom; unforced glides never
        // zoom out.
        if (animate) GlideTo(center, zoom: 1, force: true);
        else
        {
            _center = center;
            _zoom = 1;
            InvalidateVisual();
        }
    }

    public void ZoomBy(double factor, Point? anchor = null)
    {
        var p = anchor ?? new Point(ActualWidth / 2, ActualHeight / 2);

        // Zooming keeps the point under the cursor fixed. Instant — an animated
        // zoom feels laggy on a wheel.
        var before = ToWorld(p);
        // Once the zoom sits at MinZoom or MaxZoom, further steps in that direction change
        // nothing, and the centre shift below becomes zero.
        _zoom = Math.Clamp(_zoom * factor, MinZoom, MaxZoom);
        var after = ToWorld(p);
        // Shifting the centre by the drift restores the anchor. Example: Scale 0.15 and a cursor
        // 100 px right of centre gives before.X = 666.7 m. After ×1.25 (Scale 0.1875) the same
        // pixel reads 533.3 m, so the centre moves 133.3 m east. Clamping at the map edge can
        // leave the anchor slightly off.
        _center = ClampCenter(_center + (before - after));

        // A running glide would otherwise overwrite this zoom on its next frame.
        StopGlide();
        OnScene();
    }

    public void GlideTo(Vec2 target, double? zoom, bool force = false)
    {
        _animFrom = _center;
        _animTo = target;
        _zoomFrom = _zoom;
        // Unless forced, only ever glide inward: centring on a different herd never pulls the camera back out.
        _zoomTo = Math.Clamp(force ? zoom ?? _zoom : Math.Max(zoom ?? _zoom, _zoom), MinZoom, MaxZoom);
        _animStart = DateTime.UtcNow;
        // Calling again mid-glide restarts from the current interpolated state with a fresh 380 ms
        // timer, without adding a second Rendering handler.
        if (!_animating)
        {
            _animating = true;
            CompositionTarget.Rendering += OnGlideFrame;
        }
    }

    /// <summary>
    /// Runs once per WPF render frame while subscribed. Progress comes from elapsed time, so the
    /// glide takes the same time at any frame rate.
    /// </summary>
    private void OnGlideFrame(object? sender, EventArgs e)
    {
        double t = Math.Clamp((DateTime.UtcNow - _animStart).TotalMilliseconds / GlideTime.TotalMilliseconds, 0, 1);
        // Ease-out cubic.
        double k = 1 - Math.Pow(1 - t, 3);
        _center = _animFrom + (_animTo - _animFrom) * k;
        _zoom = _zoomFrom + (_zoomTo - _zoomFrom) * k;
        InvalidateVisual();
        // The last frame has k = 1 and lands exactly on the target. It then unsubscribes and
        // refreshes the automation tree.
        if (t >= 1) { StopGlide(); OnScene(); }
    }

    private void StopGlide()
    {
        // Calling it when no glide is running does nothing. A stopped glide leaves the centre and
        // zoom wherever the last frame put them.
        if (!_animating) return;
        _animating = false;
        CompositionTarget.Rendering -= OnGlideFrame;
    }

    // ---- input -------------------------------------------------------------
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Focus enables the key shortcuts. Capturing the mouse keeps move and release events
        // coming even when the pointer leaves the control during a drag.
        Focus();
        _mouseDown = e.GetPosition(this);
        _panStartCenter = _center;
        _panning = false;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        _mouse = p;

        // Panning only happens between a press on this control and its release, while the capture
        // holds.
        if (_mouseDown is { } start && IsMouseCaptured)
        {
            double dx = p.X - start.X, dy = p.Y - start.Y;
            // A drag starts once the pointer is more than 4 px from where it was pressed. Any
            // smaller movement still counts as a click on release.
            if (!_panning && dx * dx + dy * dy > 4 * 4)
            {
                // A drag cancels any glide so the two do not fight over _center.
                _panning = true;
                StopGlide();
                Cursor = Cursors.SizeAll;
            }
            if (_panning)
            {
                // The map follows the pointer, so the centre moves opposite to the drag, converted
                // from pixels to metres. It is always computed from the centre at press time, so
                // errors do not build up. Example: dragging 60 px right at 0.15 px/m puts the
                // centre 400 m west of where it started.
                _center = ClampCenter(_panStartCenter - new Vec2(dx / Scale, dy / Scale));
                InvalidateVisual();
                // While panning, hover testing is skipped, so the hover highlight stays put during
                // a drag.
                return;
            }
        }

        // The cursor changes only when the hovered object changes. The repaint runs on every move
        // because the HUD readout follows the pointer.
        var hover = HitTestMarker(p);
        if (!Equals(hover, _hover))
        {
            _hover = hover;
            Cursor = hover is null ? Cursors.Arrow : Cursors.Hand;
        }
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _mouse = null;
        _hover = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Read before the fields are reset, so a drag can be told apart from a click.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        bool wasPanning = _panning;
        ReleaseMouseCapture();
        _mouseDown = null;
        _panning = false;
        Cursor = _hover is null ? Cursors.Arrow : Cursors.Hand;

        // Releasing after a drag selects nothing and only refreshes the automation tree for the
        // new view.
        if (wasPanning)
        {
            OnScene();
            return;
        }

        // A press and release within 4 px counts as a click on whatever is under the release
        // point. Activate ignores null and types it does not handle.
        Activate(HitTestMarker(e.GetPosition(this)));

        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // One wheel notch zooms in by 1.25 or out by 0.8. These are reciprocals, so one notch in
        // and one out return to the same zoom, apart from clamping.
        ZoomBy(e.Delta > 0 ? 1.25 : 0.8, e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Main-keyboard plus and minus count only without modifiers. The numpad keys work with
            // any modifiers. All four zoom around the centre of the control.
            case Key.OemPlus when Keyboard.Modifiers == ModifierKeys.None:
            case Key.Add:
            case Key.OemMinus when Keyboard.Modifiers == ModifierKeys.None:
            case Key.Subtract:
                ZoomBy(e.Key is Key.OemPlus or Key.Add ? 1.25 : 0.8);
                e.Handled = true;
                break;
            // Home glides back to the fitted frame at zoom 1.
            case Key.Home:
                FitToData();
                e.Handled = true;
                break;
        }
    }

    // ---- hit testing -------------------------------------------------------
    internal void Activate(object? target)
    {
        // Each type is routed to the matching session selection call, always with false as the
        // second argument. A LiveAnimalMarker, which HitTestMarker returns first, matches no case,
        // so clicking a live animal selects nothing.
        if (Session is not { } s) return;
        switch (target)
        {
            case HerdMarker marker:
                // If the selected animal already belongs to this marker's shown animals, it stays
                // selected. Otherwise the herd's best shown animal is chosen.
                s.SelectAnimal(marker.Animals.Contains(s.SelectedAnimal) ? s.SelectedAnimal! : marker.Best, false);
                break;
            case PinRecord pin:
                // The pinned animal may already be gone from the refreshed snapshot.
                var found = s.Snapshot.Animals.FirstOrDefault(a => a.Id == pin.AnimalId);
                if (found is not null) s.SelectAnimal(found, false);
                break;
            case ZoneRecord z:
                s.SelectZone(z, false);
                break;
            case SavedSpot spot:
                s.SelectSpot(spot, false);
                break;
        }
    }

    /// <summary>
    /// Candidates are checked in a fixed priority: live animals within 9 px, then the nearest herd
    /// within 13 px, then the first pin or spot head within 10 px, then, when zones are shown, the
    /// nearest zone within 12 px. Distances are compared squared, so no square root is needed.
    /// </summary>
    internal object? HitTestMarker(Point p)
    {
        if (Session is not { } s) return null;

        // Live animals first — a herd sitting under one must not swallow its right-click.
        if (HitTestLiveAnimal(p) is { } live) return live;

        object? best = null;
        double bestD = 13 * 13;
        foreach (var h in _herdMarkers)
        {
            // Herds are tested at their drawn position, including the zone offset and fan spread,
            // so the hit matches what the user sees.
            var sp = HerdScreen(h);
            double d = Sq(sp.X - p.X) + Sq(sp.Y - p.Y);
            if (d < bestD) { bestD = d; best = h; }
        }
        if (best is not null) return best;

        // Pins anchor at their point (the tip is at the animal) and spots at their foot — test
        // each where its head is drawn.
        foreach (var pin in s.Pins)
        {
            var c = ToScreen(pin.Position);
            // A pin's head is drawn 13 px above its anchor, so the 10 px circle is centred there.
            if (Sq(c.X - p.X) + Sq(c.Y - 13 - p.Y) < 10 * 10) return pin;
        }
        foreach (var spot in s.Spots)
        {
            var tip = ToScreen(spot.Map);
            // The spot flag's middle sits about 4 px right of and 11 px above the foot of the
            // pole.
            if (Sq(tip.X + 4 - p.X) + Sq(tip.Y - 11 - p.Y) < 10 * 10) return spot;
        }

        // Hidden zones cannot be hovered or clicked.
        if (!ShowZones) return null;
        ZoneRecord? zone = null;
        double zd = 12 * 12;
        foreach (var z in s.Snapshot.Zones)
        {
            var sp = ToScreen(z.Position);
            double d = Sq(sp.X - p.X) + Sq(sp.Y - p.Y);
            if (d < zd) { zd = d; zone = z; }
        }
        return zone;
    }

    /// <summary>The live animal nearest a point, from whichever set is on the map — for the right-click menu.</summary>
    internal LiveAnimalMarker? HitTestLiveAnimal(Point p)
    {
        // Without a session there is nothing to hit. Otherwise the closest of ShownLiveAnimals
        // within 9 px wins, and null means none is that close.
        if (Session is not { } s) return null;
        LiveAnimalMarker? best = null;
        double bd = 9 * 9;
        foreach (var a in s.ShownLiveAnimals)
        {
            var sp = ToScreen(a.At);
            double d = Sq(sp.X - p.X) + Sq(sp.Y - p.Y);
            if (d < bd) { bd = d; best = a; }
        }
        return best;
    }

    private static double Sq(double v) => v * v;

    // LOD thresholds, all in metres-across.
    private double ZoneHalf => MetresAcross <= 1500 ? 8.5 : MetresAcross <= 4000 ? 6.5 : 5;

    /// <summary>Where a herd glyph is drawn — off to one side when a zone rectangle would sit under it.</summary>
    private Point HerdScreen(HerdRecord herd)
    {
        // Requires a located herd; callers only pass herds whose Location has a value.
        var at = ToScreen(herd.Location!.Value);
        if (!ShowZones) return at;
        // ZoneHalf depends on metres across: up to 1500 m gives 8.5 px, up to 4000 m gives 6.5,
        // and beyond that 5. When any of the herd's zones lies within ZoneHalf + 4 px on both
        // axes, the glyph moves up and right. Example: half 8.5 gives a reach of 12.5 px and a
        // shift of (+11.5, -11.5).
        double reach = ZoneHalf + 4;
        foreach (var z in herd.Zones)
        {
            var zp = ToScreen(z.Position);
            if (Math.Abs(zp.X - at.X) < reach && Math.Abs(zp.Y - at.Y) < reach)
                return new Point(at.X + ZoneHalf + 3, at.Y - ZoneHalf - 3);
        }
        return at;
    }

    /// <summary>A location shared by several separately-tracked herds (theHunter does this) is drawn as one
    /// glyph with the rest arranged around it, each still clickable, labelled and selectable in its own right.</summary>
    private Point HerdScreen(HerdMarker h)
    {
        // A herd alone at its position (FanOf below 2) is drawn at its base point.
        var p = HerdScreen(h.Herd);
        if (h.FanOf < 2) return p;
        // Slots are spaced evenly round a circle starting straight up, turning clockwise on
        // screen. Every member of the group, Fan 0 included, sits on the circle. Example: FanOf 3
        // gives angles of -90°, 30° and 150°, so above, lower right and lower left.
        double angle = 2 * Math.PI * h.Fan / h.FanOf - Math.PI / 2;
        // The radius grows with group size and stops at 22 px: 3 herds give 16.5 px, 5 give 21.5,
        // and 6 or more give 22.
        double spread = Math.Min(22, 9 + 2.5 * h.FanOf);
        return new Point(p.X + spread * Math.Cos(angle), p.Y + spread * Math.Sin(angle));
    }

    /// <summary>
    /// Lets callers draw a herd that may have no marker, such as a selected herd left out by the
    /// Animals feed, at its unfanned position.
    /// </summary>
    private Point HerdScreen(HerdMarker? h, HerdRecord herd) => h is { } m ? HerdScreen(m) : HerdScreen(herd);

    /// <summary>
    /// Matches by reference to the HerdRecord. Returns null when the herd has no marker in the
    /// current set.
    /// </summary>
    private HerdMarker? MarkerOf(HerdRecord herd) =>
        _herdMarkers.FirstOrDefault(m => ReferenceEquals(m.Herd, herd));

    /// <summary>
    /// One located herd on the map, with the animals shown for it, the best of them, and its place
    /// in the fan of herds that share the same location.
    /// </summary>
    internal sealed record HerdMarker(HerdRecord Herd, Vec2 Position, List<AnimalRecord> Animals, AnimalRecord Best)
    {
        /// <summary>
        /// Defaults to Fan 0 of FanOf 1, meaning alone. RebuildHerds sets both with a `with` copy
        /// for herds that share a position.
        /// </summary>
        public int Fan { get; init; }
        public int FanOf { get; init; } = 1;
    }

    // ---- automation peer (so FlaUI can enumerate, select and read state) ----

    protected override AutomationPeer OnCreateAutomationPeer() => new MapViewAutomationPeer(this);

    /// <summary>Every drawn marker with its on-screen rect, for the peer to expose.</summary>
    internal IEnumerable<(string Id, string Name, object Target, Rect Bounds)> EnumerateMarkers()
    {
        // Yields herds, pins, spots, zones (only when shown) and the player, in that order. Each
        // rect is about the size of the glyph, placed on the same anchor that hit testing uses.
        if (Session is not { } s) yield break;
        foreach (var h in _herdMarkers)
        {
            var sp = HerdScreen(h);
            // Counts changed animals across the whole herd, not only those shown by a filtered
            // feed.
            int changed = h.Herd.Animals.Count(a => a.IsChanged);
            // A herd's id comes from its best shown animal, so it changes if a different animal
            // becomes best.
            yield return ("herd:" + h.Best.Id,
                          $"{h.Herd.Label} · {h.Animals.Count} animals{(changed > 0 ? $" · {changed} changed" : "")}",
                          h, new Rect(sp.X - 7, sp.Y - 7, 14, 14));
        }
        foreach (var p in s.Pins)
        {
            var sp = ToScreen(p.Position);
            yield return ("pin:" + p.AnimalId, "Pin " + p.Label, p, new Rect(sp.X - 7, sp.Y - 20, 14, 14));
        }
        foreach (var spot in s.Spots)
        {
            var sp = ToScreen(spot.Map);
            yield return ("spot:" + spot.Id, "Saved spot " + spot.Name, spot, new Rect(sp.X - 3, sp.Y - 17, 14, 14));
        }
        if (ShowZones)
            foreach (var z in s.Snapshot.Zones)
            {
                var sp = ToScreen(z.Position);
                yield return ("zone:" + z.Id, $"{z.KindLabel} zone · {z.Species.Name}", z,
                              new Rect(sp.X - 6, sp.Y - 6, 12, 12));
            }
        if (s.Me is { } me)
        {
            var sp = ToScreen(me);
            // The player entry's target is the session itself, which Activate does not handle.
            yield return ("player", s.IsMeLive ? "You (live)" : "Your last saved position", s,
                          new Rect(sp.X - 7, sp.Y - 7, 14, 14));
        }
    }

    /// <summary>Stable state string for the peer/queries: selection, counts and zoom.</summary>
    internal string DescribeState() =>
        Session is not { } s
            ? "no session"
            : string.Create(CultureInfo.InvariantCulture,
                $"selected={s.SelectedAnimal?.Id ?? "-"};zone={s.SelectedZone?.Id ?? "-"};" +
                $"herds={_herdMarkers.Count};zones={s.Snapshot.Zones.Count};pins={s.PinCount};" +
                $"zoom={_zoom:0.00}");

    // ---- style -------------------------------------------------------------

    private static readonly Brush InkBrush = Rgb(0xFF090B0F);
    /// <summary>
    /// Every shared brush and pen below is frozen when created. That makes it read-only and lets
    /// all renders reuse it without tracking changes.
    /// </summary>
    private static readonly Brush Text = Rgb(0xFFF3F5F9);
    private static readonly Brush TextDim = Rgb(0xFFBAC1CD);
    private static readonly Brush TextMuted = Rgb(0xFF7D8596);
    private static readonly Brush Orange = Rgb(0xFFFF6A13);
    private static readonly Brush LabelPlate = Rgb(0xE6111520);
    private static readonly Brush MapDim = Rgb(0x30000000);
    private static readonly Brush OutsideReserve = Rgb(0xA6090B0F);
    private static readonly Brush ChangedBrush = Rgb(0xFFB46CFF);
    private static readonly Brush PlayerGlow = Rgb(0x40F3F5F9);

    private static readonly Pen InkPen = Frozen(new Pen(Rgb(0xFF090B0F), 1.4));
    private static readonly Pen HaloPen = Frozen(new Pen(Rgb(0xB0090B0F), 3.4));
    private static readonly Pen GridPen = Frozen(new Pen(Rgb(0x14FFFFFF), 1));
    private static readonly Pen GridMajorPen = Frozen(new Pen(Rgb(0x22FFFFFF), 1));
    private static readonly Pen GridOverMapPen = Frozen(new Pen(Rgb(0x16FFFFFF), 1));
    private static readonly Pen FramePen = Frozen(new Pen(Rgb(0x14FFFFFF), 1));
    /// <summary>
    /// The rim gradient runs at 90 degrees, from alpha 64 to alpha 12, for a faint edge on plates.
    /// </summary>
    private static readonly Pen RimPen = Frozen(new Pen(Frozen(new LinearGradientBrush(
        Color.FromArgb(64, 255, 255, 255), Color.FromArgb(12, 255, 255, 255), 90)), 1));
    /// <summary>
    /// WPF dash lengths are multiples of the pen thickness, so { 6, 4 } at 1.2 thickness draws 7.2
    /// px dashes with 4.8 px gaps.
    /// </summary>
    private static readonly Pen ReserveEdgePen = Frozen(new Pen(Rgb(0x66F3F5F9), 1.2)
        { DashStyle = new DashStyle(new double[] { 6, 4 }, 0) });
    private static readonly Pen LeaderPen = Frozen(new Pen(Rgb(0xD0F3F5F9), 1.4)
        { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) });
    private static readonly Pen RoutePen = Frozen(new Pen(Rgb(0xD0FFFFFF), 1.4)
        { DashStyle = new DashStyle(new double[] { 2, 3 }, 0) });
    private static readonly Pen HoverPen = Frozen(new Pen(Rgb(0xFFF3F5F9), 1.6));
    private static readonly Pen SelectedRingPen = Frozen(new Pen(Rgb(0xFFFFFFFF), 2));
    private static readonly Pen TopRingPen = Frozen(new Pen(Rgb(0xFFF0C64A), 2.2));
    private static readonly Pen ChangedPen = Frozen(new Pen(Rgb(0xFFB46CFF), 1.6));
    private static readonly Pen WhitePen = Frozen(new Pen(Rgb(0xFFF4F1E8), 1.3));
    private static readonly Pen ScalePen = Frozen(new Pen(Rgb(0xFFF3F5F9), 1.5));
    private static readonly Pen PlayerPen = Frozen(new Pen(Rgb(0xFFF3F5F9), 1.8));

    /// <summary>
    /// Eight colours. AssignSpeciesColours cycles through them, so a ninth species shares the first
    /// colour.
    /// </summary>
    private static readonly Brush[] SpeciesPalette = new uint[]
    {
        0xFFF4F1E8, 0xFF5EC8F2, 0xFFFF8F80, 0xFF55C2B0, 0xFFF59AC0, 0xFFC9E39A, 0xFF9FB0E8, 0xFFD9C6A0,
    }.Select(c => (Brush)Rgb(c)).ToArray();

    /// <summary>
    /// Each need kind has three brushes of one colour: Idle and Active differ only in alpha, and
    /// Solid is fully opaque.
    /// </summary>
    private static readonly (Brush Idle, Brush Active, Brush Solid) DrinkStyle = ZoneStyle(0x6EC6FF);
    private static readonly (Brush Idle, Brush Active, Brush Solid) FeedStyle = ZoneStyle(0xB5D86A);
    private static readonly (Brush Idle, Brush Active, Brush Solid) RestStyle = ZoneStyle(0xE2C98F);
    private static readonly (Brush Idle, Brush Active, Brush Solid) OtherStyle = ZoneStyle(0xB0B0A8);
    private static readonly Pen ZoneSelectedPen = Frozen(new Pen(Rgb(0xFFFFFFFF), 2.2));
    private static readonly Pen ZoneEdgePen = Frozen(new Pen(Rgb(0xE0090B0F), 1.1));

    /// <summary>
    /// The mono face lists a fallback family after the comma, which WPF's FontFamily uses if the
    /// first is missing.
    /// </summary>
    private static readonly Typeface UiFace =
        new(new FontFamily("Bahnschrift"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface CondensedFace =
        new(new FontFamily("Bahnschrift"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Condensed);
    private static readonly Typeface BoldFace =
        new(new FontFamily("Bahnschrift"), FontStyles.Normal, FontWeights.Bold, FontStretches.Condensed);
    private static readonly Typeface MonoFace =
        new(new FontFamily("Cascadia Mono, Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private static readonly Pen AreaPen = Frozen(new Pen(Rgb(0xE6FFFFFF), 1.8)
        { DashStyle = new DashStyle(new double[] { 5, 4 }, 0) });
    private static readonly Brush AreaFill = Rgb(0x16FFFFFF);

    /// <summary>
    /// Eight brushes of one colour whose alpha rises by 24 per step, from 48 at index 0 to 216 at
    /// index 7. DrawPressure picks one by value / 13.
    /// </summary>
    private static readonly SolidColorBrush[] PressureBrushes =
        Enumerable.Range(0, 8).Select(i => Rgb((uint)((48 + i * 24) << 24 | 0xFF4F5E))).ToArray();

    private static readonly Brush LiveDeerBrush = Rgb(0xFFE2C98F);
    private static readonly Brush LivePredatorBrush = Rgb(0xFFFF6B6B);
    private static readonly Brush LiveBirdBrush = Rgb(0xFF6EC6FF);
    private static readonly Brush LiveOtherBrush = Rgb(0xFFB5D86A);
    private static readonly Pen LiveMovingPen = Frozen(new Pen(Rgb(0xC0F3F5F9), 1.2)
        { DashStyle = new DashStyle(new double[] { 2, 2 }, 0) });
    private static readonly Pen WoundedPen = Frozen(new Pen(Rgb(0xFFFF4D5E), 2.2));
    private static readonly Pen DownPen = Frozen(new Pen(Rgb(0xB08C8B96), 1.6));
    private static readonly Brush WoundedText = Rgb(0xFFFF7A86);
    private static readonly Brush StarBrush = Rgb(0xFFF0C64A);
    private static readonly Brush RareBrush = Rgb(0xFF3CC8F5);

    private static readonly Pen WalkPen = Frozen(new Pen(Rgb(0xB85BE3A8), 2.2)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
    private static readonly Pen RunPen = Frozen(new Pen(Rgb(0xF05BE3A8), 2.6)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
    private static readonly Pen FastPen = Frozen(new Pen(Rgb(0xF0FFB547), 2.6)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
    private static readonly Pen JumpPen = Frozen(new Pen(Rgb(0x99F3F5F9), 1.2)
        { DashStyle = new DashStyle(new double[] { 1.5, 4 }, 0) });
    private static readonly Pen ReplayPen = Frozen(new Pen(Rgb(0xD04CC9F0), 2.4)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
    private static readonly Pen ReplayTailPen = Frozen(new Pen(Rgb(0x554CC9F0), 2));
    private static readonly Brush ReplayBrush = Rgb(0xFF4CC9F0);
    private static readonly Brush SpotBrush = Rgb(0xFFB46CFF);

    /// <summary>
    /// The legend's top-left corner and row height in px. At most eight species get their own row,
    /// and the rest fold into "+n more".
    /// </summary>
    private const double LegendX = 14, LegendY = 14, LegendRow = 16;
    private const int LegendMaxSpecies = 8;

    /// <summary>
    /// Returns the same instance after freezing, so it can wrap a constructor inside a field
    /// initialiser.
    /// </summary>
    private static Brush Frozen(Brush b)
    {
        b.Freeze();
        return b;
    }

    private static Pen Frozen(Pen p)
    {
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Unpacks a 32-bit ARGB value byte by byte, alpha highest. Example: 0x80112233 gives A=0x80,
    /// R=0x11, G=0x22, B=0x33. The brush comes back frozen.
    /// </summary>
    private static SolidColorBrush Rgb(uint argb) =>
        (SolidColorBrush)Frozen(new SolidColorBrush(Color.FromArgb(
            (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb)));

    /// <summary>
    /// ORs an alpha byte into a 24-bit colour: 0x8C (140) for idle, 0xF0 (240) for active and 0xFF
    /// for solid.
    /// </summary>
    private static (Brush Idle, Brush Active, Brush Solid) ZoneStyle(uint rgb) =>
        (Rgb(0x8C000000 | rgb), Rgb(0xF0000000 | rgb), Rgb(0xFF000000 | rgb));

    /// <summary>
    /// Left unfrozen because its opacity is animated. It fades from 0.95 to 0 over each 1.6 s
    /// cycle, forever.
    /// </summary>
    private static SolidColorBrush CreatePulseBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(255, 106, 19));
        var fade = new DoubleAnimation(0.95, 0, TimeSpan.FromSeconds(1.6))
        {
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        brush.BeginAnimation(Brush.OpacityProperty, fade);
        return brush;
    }

    /// <summary>Most common species get the first palette colours; ties break by name.</summary>
    private void AssignSpeciesColours()
    {
        // Counts every herd in the snapshot, located or not and filtered or not, so colours do not
        // shift when the Animals feed changes. Example: species A with 10 herds and B and C with 4
        // each get palette slots 0, 1 and 2 (B before C by ordinal name).
        _speciesBrush.Clear();
        var bySpecies = (Session?.Snapshot.Herds.AsEnumerable() ?? Array.Empty<HerdRecord>())
            .GroupBy(h => h.Species.Name)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal);
        int i = 0;
        foreach (var g in bySpecies)
            _speciesBrush[g.Key] = SpeciesPalette[i++ % SpeciesPalette.Length];
    }

    /// <summary>
    /// A species missing from the map, for example from a live animal, falls back to the first
    /// palette colour.
    /// </summary>
    private Brush SpeciesBrush(SpeciesRef sp) =>
        _speciesBrush.TryGetValue(sp.Name, out var b) ? b : SpeciesPalette[0];

    /// <summary>
    /// Changed outranks Queued: one changed animal makes the whole herd Changed even if others are
    /// only queued.
    /// </summary>
    private static AnimalChange ChangeOf(HerdRecord herd) =>
        herd.Animals.Any(a => a.Change == AnimalChange.Changed) ? AnimalChange.Changed
        : herd.Animals.Any(a => a.Change == AnimalChange.Queued) ? AnimalChange.Queued
        : AnimalChange.None;

    /// <summary>
    /// Pixels per DIP for the current monitor, passed to FormattedText so text renders sharply at
    /// any DPI.
    /// </summary>
    private double Dip => VisualTreeHelper.GetDpi(this).PixelsPerDip;

    /// <summary>
    /// Uses the current UI culture for text shaping, and the semibold face unless another is given.
    /// </summary>
    private FormattedText Txt(string s, double size, Brush brush, Typeface? face = null) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face ?? UiFace, size, brush, Dip);

    /// <summary>
    /// `at` gives the left edge and the vertical centre of the text. The plate adds 4 px on each
    /// side and 1 px top and bottom. The plate rect is returned so callers can add it to the label
    /// list for later TryLabel calls.
    /// </summary>
    private Rect DrawLabel(DrawingContext dc, string text, Point at, Brush fg, double size = 11, bool plate = true,
                           Typeface? face = null)
    {
        var ft = Txt(text, size, fg, face);
        var box = new Rect(at.X, at.Y - ft.Height / 2, ft.Width, ft.Height);
        var plateRect = new Rect(box.X - 4, box.Y - 1, box.Width + 8, box.Height + 2);
        if (plate) dc.DrawRoundedRectangle(LabelPlate, null, plateRect, 5, 5);
        dc.DrawText(ft, box.TopLeft);
        return plateRect;
    }

    /// <summary>Draws a plated label unless it would overlap one already placed.</summary>
    private bool TryLabel(DrawingContext dc, List<Rect> taken, string text, Point at, Brush fg, double size,
                          Typeface? face = null)
    {
        // First placed wins: a label that would overlap any rect already in `taken` is skipped.
        // Nothing is ever moved to make room.
        var ft = Txt(text, size, fg, face);
        var plateRect = new Rect(at.X - 4, at.Y - ft.Height / 2 - 1, ft.Width + 8, ft.Height + 2);
        foreach (var r in taken)
            if (r.IntersectsWith(plateRect)) return false;
        // Adds itself to `taken` before drawing, so later labels in this frame avoid it.
        taken.Add(plateRect);
        dc.DrawRoundedRectangle(LabelPlate, null, plateRect, 5, 5);
        dc.DrawText(ft, new Point(at.X, at.Y - ft.Height / 2));
        return true;
    }

    /// <summary>
    /// Layers are painted back to front. The labels list collects plate rects as they are drawn, so
    /// labels placed later avoid earlier ones.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 2 px in either direction nothing is drawn, not even the background.
        if (w < 2 || h < 2) return;
        dc.DrawRectangle(InkBrush, null, new Rect(0, 0, w, h));
        // Without a session only the background is painted.
        if (Session is not { } s) return;

        // The result selects the grid style: a faint kilometre grid over art, or the labelled
        // adaptive grid on a bare background.
        bool overMap = DrawImagery(dc, w, h);
        DrawGrid(dc, w, h, overMap);

        var labels = new List<Rect>();
        // The legend's area is reserved before any label, so no TryLabel label can land under it.
        if (LegendRect(s) is { } legend) labels.Add(legend);

        if (ShowZones) DrawZones(dc, s, labels);
        DrawPressure(dc, s);
        DrawArea(dc, s);
        DrawTracks(dc, s);
        DrawSelectedRoute(dc, s);
        DrawHerds(dc, s, labels);
        DrawLiveAnimals(dc, s, labels);
        // Zone labels come after herd and live-animal labels, so those win any overlap.
        if (ShowZones) DrawZoneLabels(dc, s, labels);
        DrawPins(dc, s);
        DrawSpots(dc, s);
        DrawPlayer(dc, s);
        DrawHover(dc, s);

        dc.DrawRectangle(null, FramePen, new Rect(0.5, 0.5, w - 1, h - 1));
        DrawLegend(dc, s);
        DrawHud(dc, s, w, h);

        // The hint appears only when there are no zones and no player position, centred
        // horizontally 40 px below the middle.
        if (s.Snapshot.Zones.Count == 0 && s.Me is null)
        {
            var hint = Txt("No herds located yet: they appear here once you've found one of their need zones", 12, TextDim);
            DrawLabel(dc, hint.Text, new Point(w / 2 - hint.Width / 2, h / 2 + 40), TextDim, 12);
        }
    }

    /// <summary>A world square snapped outward to whole pixels, so adjacent tiles leave no seams.</summary>
    private Rect SnapRect(double left, double top, double size)
    {
        // Rounds the top-left down and the bottom-right up. Example: screen x from 10.3 to 45.7
        // becomes 10 to 46, a 36 px width, so neighbouring tiles overlap by under a pixel instead
        // of leaving a gap.
        var a = ToScreen(new Vec2(left, top));
        var b = ToScreen(new Vec2(left + size, top + size));
        double x0 = Math.Floor(a.X), y0 = Math.Floor(a.Y);
        double x1 = Math.Ceiling(b.X), y1 = Math.Ceiling(b.Y);
        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// Returns true only when the base world image was drawn. Finer tile levels are stacked on top
    /// up to ReserveMaps.LevelFor(Scale). Then the visible art is dimmed, and the area outside the
    /// play area is shaded and edged.
    /// </summary>
    private bool DrawImagery(DrawingContext dc, double w, double h)
    {
        if (_imagery is not { } img) return false;
        var bounds = img.Bounds;
        var view = new Rect(0, 0, w, h);
        var whole = SnapRect(bounds.Left, bounds.Top, bounds.Span);
        // An art square entirely off-screen draws nothing, and the plain grid is used instead.
        if (!whole.IntersectsWith(view)) return false;
        if (img.World is not { } world) return false;

        dc.DrawImage(world, whole);

        // Level 0 is the base image already drawn. Higher levels have more tiles across, per
        // ReserveMaps.TilesAcross.
        int level = ReserveMaps.LevelFor(Scale);
        if (level > 0)
        {
            var tl = ToWorld(new Point(0, 0));
            var br = ToWorld(new Point(w, h));
            for (int l = 1; l <= level; l++)
            {
                int n = ReserveMaps.TilesAcross[l];
                double tile = bounds.Span / n;
                // Only tiles under the viewport are visited, clamped to the grid. Example: span
                // 8000 m and 4 tiles across gives 2000 m tiles; viewport edges 3100 m and 5900 m
                // from Left give columns 1 to 2.
                int x0 = Math.Clamp((int)Math.Floor((tl.X - bounds.Left) / tile), 0, n - 1);
                int x1 = Math.Clamp((int)Math.Floor((br.X - bounds.Left) / tile), 0, n - 1);
                int y0 = Math.Clamp((int)Math.Floor((tl.Y - bounds.Top) / tile), 0, n - 1);
                int y1 = Math.Clamp((int)Math.Floor((br.Y - bounds.Top) / tile), 0, n - 1);
                for (int row = y0; row <= y1; row++)
                    for (int col = x0; col <= x1; col++)
                    {
                        // Tiles are numbered row by row: index = row * n + col.
                        int index = row * n + col;
                        // Only the finest level loads; coarser ones fill in from what is cached.
                        BitmapSource? bmp = l == level ? img.Tile(l, index) : img.Cached(l, index);
                        if (bmp is not null)
                            dc.DrawImage(bmp, SnapRect(bounds.Left + col * tile, bounds.Top + row * tile, tile));
                    }
            }
        }

        // The dim layer covers only the visible part of the art, not the background around it.
        var shown = Rect.Intersect(whole, view);
        dc.DrawRectangle(MapDim, null, shown);

        if (img.PlayArea is { } play)
        {
            var inside = SnapRect(play.Left, play.Top, play.Span);
            // Four bands: top and bottom across the full width, left and right only between
            // inside.Top and inside.Bottom, so the corners are shaded once. Math.Max(0, ...) turns
            // bands that would have negative size, where the play area reaches past the visible
            // art, into empty ones.
            Shade(dc, new Rect(shown.Left, shown.Top, shown.Width, Math.Max(0, inside.Top - shown.Top)), shown);
            Shade(dc, new Rect(shown.Left, inside.Bottom, shown.Width, Math.Max(0, shown.Bottom - inside.Bottom)), shown);
            Shade(dc, new Rect(shown.Left, inside.Top, Math.Max(0, inside.Left - shown.Left), inside.Height), shown);
            Shade(dc, new Rect(inside.Right, inside.Top, Math.Max(0, shown.Right - inside.Right), inside.Height), shown);
            dc.DrawRectangle(null, ReserveEdgePen, inside);
        }
        return true;
    }

    /// <summary>
    /// Clips the band to `within`. Empty or zero-sized results draw nothing.
    /// </summary>
    private static void Shade(DrawingContext dc, Rect r, Rect within)
    {
        r.Intersect(within);
        if (!r.IsEmpty && r.Width > 0 && r.Height > 0)
            dc.DrawRectangle(OutsideReserve, null, r);
    }

    /// <summary>
    /// Picks the smallest step at least 90 px wide, or 5000 when none qualifies. Example: Scale
    /// 0.15 makes the steps 15, 37.5, 75 and 150 px, so the 1000 m step is chosen.
    /// </summary>
    private double GridStep() =>
        new[] { 100.0, 250, 500, 1000, 2000, 5000 }.FirstOrDefault(st => st * Scale >= 90, 5000);

    private void DrawGrid(DrawingContext dc, double w, double h, bool overMap)
    {
        var tl = ToWorld(new Point(0, 0));
        var br = ToWorld(new Point(w, h));

        // Over art, lines fall on whole kilometres and are snapped to pixel centres (+0.5) so the
        // 1 px lines stay crisp. The grid is skipped once a kilometre is under 40 px.
        if (overMap)
        {
            // Over map art only a faint kilometre grid, and only once it's not too dense.
            if (Scale * 1000 < 40) return;
            for (double x = Math.Ceiling(tl.X / 1000) * 1000; x <= br.X; x += 1000)
            {
                double sx = Math.Round(ToScreen(new Vec2(x, 0)).X) + 0.5;
                dc.DrawLine(GridOverMapPen, new Point(sx, 0), new Point(sx, h));
            }
            for (double y = Math.Ceiling(tl.Y / 1000) * 1000; y <= br.Y; y += 1000)
            {
                double sy = Math.Round(ToScreen(new Vec2(0, y)).Y) + 0.5;
                dc.DrawLine(GridOverMapPen, new Point(0, sy), new Point(w, sy));
            }
            return;
        }

        double step = GridStep();
        for (double x = Math.Floor(tl.X / step) * step; x <= br.X; x += step)
        {
            double sx = ToScreen(new Vec2(x, 0)).X;
            // Every fourth step is major. The Abs makes negative multiples count too. Example:
            // with a 250 m step, lines at 0, ±1000 and ±2000 m are major.
            bool major = Math.Abs(x % (step * 4)) < 1e-6;
            dc.DrawLine(major ? GridMajorPen : GridPen, new Point(sx, 0), new Point(sx, h));
            // Labels read east for non-negative X and west for negative X.
            DrawLabel(dc, Km(x, "E", "W"), new Point(sx + 3, 10), TextMuted, 9.5, false, MonoFace);
        }
        for (double y = Math.Floor(tl.Y / step) * step; y <= br.Y; y += step)
        {
            double sy = ToScreen(new Vec2(0, y)).Y;
            bool major = Math.Abs(y % (step * 4)) < 1e-6;
            dc.DrawLine(major ? GridMajorPen : GridPen, new Point(0, sy), new Point(w, sy));
            // Y is negated because positive world Y is drawn downward, so it reads as south.
            // Example: y = -2000 is labelled "2 km N".
            DrawLabel(dc, Km(-y, "N", "S"), new Point(4, sy - 8), TextMuted, 9.5, false, MonoFace);
        }
    }

    /// <summary>
    /// Example: 2500 gives "2.5 km E", -1000 gives "1 km W", and 0 counts as the positive
    /// direction.
    /// </summary>
    private static string Km(double v, string pos, string neg) =>
        $"{Math.Abs(v) / 1000:0.#} km {(v >= 0 ? pos : neg)}";

    private void DrawZones(DrawingContext dc, HuntSession s, List<Rect> labels)
    {
        // The session's plan hour decides whether each zone is drawn with its active or idle
        // brush.
        double hour = s.PlanHour;
        double half = ZoneHalf;
        foreach (var z in s.Snapshot.Zones)
        {
            var style = z.Kind switch
            {
                NeedKind.Drink => DrinkStyle,
                NeedKind.Feed => FeedStyle,
                NeedKind.Rest => RestStyle,
                _ => OtherStyle,
            };
            var p = ToScreen(z.Position);
            // Zones more than 30 px outside the control are skipped. The margin keeps partly
            // visible squares from popping in and out at the edges.
            if (p.X < -30 || p.Y < -30 || p.X > ActualWidth + 30 || p.Y > ActualHeight + 30) continue;

            bool active = z.IsActiveAt(hour);
            bool selected = ReferenceEquals(s.SelectedZone, z);
            var box = new Rect(p.X - half, p.Y - half, 2 * half, 2 * half);
            dc.DrawRoundedRectangle(active ? style.Active : style.Idle, selected ? ZoneSelectedPen : ZoneEdgePen, box, 2.5, 2.5);

            // The letter is drawn only when squares are at least 6.5 px half-size, i.e. up to 4000
            // m across. It uses the larger font at 8.5.
            if (half >= 6.5)
            {
                string letter = z.Kind switch
                {
                    NeedKind.Drink => "D",
                    NeedKind.Feed => "F",
                    NeedKind.Rest => "R",
                    _ => "?",
                };
                var ft = Txt(letter, half >= 8 ? 10 : 8.5, InkBrush, BoldFace);
                dc.DrawText(ft, new Point(p.X - ft.Width / 2, p.Y - ft.Height / 2));
            }

            // The selected zone always gets a full label, added to the list so the labels drawn
            // after it avoid it.
            if (selected)
                labels.Add(DrawLabel(dc, $"{z.Species.Name} · {z.KindLabel} · {z.HoursLabel}",
                    new Point(p.X + half + 6, p.Y), Text, 10.5));
        }
    }

    private void DrawZoneLabels(DrawingContext dc, HuntSession s, List<Rect> labels)
    {
        // Shown only with labels on and at most 1200 m across. The selected zone already has its
        // label from DrawZones and is skipped.
        if (!ShowLabels || MetresAcross > 1200) return;
        double half = ZoneHalf;
        foreach (var z in s.Snapshot.Zones)
        {
            if (ReferenceEquals(s.SelectedZone, z)) continue;
            var p = ToScreen(z.Position);
            if (p.X < -30 || p.Y < -30 || p.X > ActualWidth + 30 || p.Y > ActualHeight + 30) continue;
            TryLabel(dc, labels, z.KindLabel + " · " + z.HoursLabel, new Point(p.X + half + 6, p.Y + half + 4),
                TextDim, 9.5, CondensedFace);
        }
    }

    private void DrawPressure(DrawingContext dc, HuntSession s)
    {
        if (!s.ShowPressure || s.Snapshot.PressureMap is not { } map ||
            ReserveMaps.PlayArea(s.Snapshot.ReserveIndex) is not { } area)
            return;

        // The map must be a flattened square grid stored row by row. An empty or non-square array
        // draws nothing. Example: 4096 entries make a 64x64 grid, and a span of 8000 m makes each
        // cell 125 m.
        int n = (int)Math.Sqrt(map.Length);
        if (n * n != map.Length || n == 0) return;
        double cell = area.Span / n;
        for (int i = 0; i < map.Length; i++)
        {
            // Zero cells are left clear. Otherwise value / 13 picks the brush: 1–12 use the
            // faintest, 26 uses index 2, and 91 or more use the strongest.
            if (map[i] == 0) continue;
            var p = ToScreen(new Vec2(area.Left + i % n * cell, area.Top + i / n * cell));
            // Cells never shrink below 1.5 px, so pressure stays visible when zoomed out. The grid
            // uses the reserve's play area from ReserveMaps, not the loaded imagery.
            double size = Math.Max(1.5, cell * Scale);
            dc.DrawRectangle(PressureBrushes[Math.Clamp(map[i] / 13, 0, PressureBrushes.Length - 1)], null,
                new Rect(p.X, p.Y, size, size));
        }
    }

    /// <summary>
    /// At is the centre and Radius the radius in metres.
    /// </summary>
    private void DrawArea(DrawingContext dc, HuntSession s)
    {
        // No area set means nothing is drawn. The circle's radius converts metres to pixels with
        // the current Scale.
        if (s.Area is not { } area) return;
        var c = ToScreen(area.At);
        double r = area.Radius * Scale;
        dc.DrawEllipse(AreaFill, AreaPen, c, r, r);
        DrawLabel(dc, $"Herd changer · {area.Radius:0} m", new Point(c.X - 40, c.Y - r - 12), Text, 10, true, CondensedFace);
    }

    private void DrawSelectedRoute(DrawingContext dc, HuntSession s)
    {
        // Lines run from the selected herd's drawn glyph, fan and zone offset included, to each of
        // its zones.
        if (s.SelectedAnimal?.Herd is { } herd && herd.Location.HasValue)
        {
            var from = HerdScreen(MarkerOf(herd), herd);
            foreach (var z in herd.Zones)
                dc.DrawLine(RoutePen, from, ToScreen(z.Position));
        }

        // For a selected zone, lines run to each located herd's raw location, without the zone
        // offset or fan spread.
        if (s.SelectedZone is { } zone)
        {
            var from = ToScreen(zone.Position);
            foreach (var h in zone.Herds.Where(h => h.Location.HasValue))
                dc.DrawLine(RoutePen, from, ToScreen(h.Location!.Value));
        }
    }

    private void DrawPlayer(DrawingContext dc, HuntSession s)
    {
        // Layered from the outside in: soft glow, dark halo, ring, four ticks each with a halo
        // underneath, then a centre dot.
        if (s.Me is not { } me) return;
        var p = ToScreen(me);
        dc.DrawEllipse(PlayerGlow, null, p, 16, 16);
        dc.DrawEllipse(null, HaloPen, p, 7, 7);
        dc.DrawEllipse(InkBrush, PlayerPen, p, 6.5, 6.5);
        foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            dc.DrawLine(HaloPen, new Point(p.X + dx * 7.5, p.Y + dy * 7.5), new Point(p.X + dx * 12.5, p.Y + dy * 12.5));
            dc.DrawLine(PlayerPen, new Point(p.X + dx * 7.5, p.Y + dy * 7.5), new Point(p.X + dx * 12, p.Y + dy * 12));
        }
        dc.DrawEllipse(Text, null, p, 2.2, 2.2);
        if (ShowLabels)
            DrawLabel(dc, s.IsMeLive ? "YOU" : "YOU · LAST SAVE", new Point(p.X + 17, p.Y + 13), Text, 9.5, true, CondensedFace);
    }

    private void DrawLiveAnimals(DrawingContext dc, HuntSession s, List<Rect> labels)
    {
        // Nothing is drawn when the session tracks no live animals. Otherwise the shown subset is
        // drawn.
        if (s.LiveAnimals.Count == 0) return;
        // Ordinary live-animal labels need ShowLabels and at most 1500 m across. Wounded and down
        // animals are labelled regardless, by the check further down.
        bool labelled = ShowLabels && MetresAcross <= 1500;
        foreach (var a in s.ShownLiveAnimals)
        {
            var p = ToScreen(a.At);
            if (p.X < -20 || p.Y < -20 || p.X > ActualWidth + 20 || p.Y > ActualHeight + 20) continue;

            // A live animal whose name matches a herd species uses that species' colour. Otherwise
            // predator, deer, birds and other each have their own brush.
            var fill = _speciesBrush.TryGetValue(a.Name, out var known) ? known
                : a.Predator ? LivePredatorBrush
                : a.Group == "deer" ? LiveDeerBrush
                : a.Group == "birds" ? LiveBirdBrush
                : LiveOtherBrush;
            Diamond(dc, p, fill);
            if (a.Predator) dc.DrawEllipse(null, InkPen, p, 7.5, 7.5);
            // Extra rings add up: predators get a 7.5 px ring, Speed above 3 a dashed 9.5 px ring,
            // and wounded or down animals a 12 px ring.
            if (a.Speed > 3) dc.DrawEllipse(null, LiveMovingPen, p, 9.5, 9.5);
            if (a.Tone == EspTone.Wounded) dc.DrawEllipse(null, WoundedPen, p, 12, 12);
            else if (a.Tone == EspTone.Down) dc.DrawEllipse(null, DownPen, p, 12, 12);

            string state = a.Tone switch
            {
                EspTone.Wounded => " · WOUNDED",
                EspTone.Down => " · down",
                _ => "",
            };
            // A non-empty state suffix forces a label even when labels are off, but it still goes
            // through TryLabel and can lose to an overlapping label.
            if (labelled || state.Length > 0)
            {
                string name = a.Female == true ? a.Name + " · female"
                    : a.Female == false ? a.Name + " · male"
                    : a.Name;
                TryLabel(dc, labels, name + state, new Point(p.X + 7, p.Y - 5),
                    a.Tone == EspTone.Wounded ? WoundedText : TextDim, 9, CondensedFace);
            }
        }
    }

    /// <summary>
    /// A closed diamond 9 px wide and 11 px tall around p, frozen before drawing.
    /// </summary>
    private static void Diamond(DrawingContext dc, Point p, Brush fill)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(p.X, p.Y - 5.5), true, true);
            ctx.LineTo(new Point(p.X + 4.5, p.Y), true, false);
            ctx.LineTo(new Point(p.X, p.Y + 5.5), true, false);
            ctx.LineTo(new Point(p.X - 4.5, p.Y), true, false);
        }
        g.Freeze();
        dc.DrawGeometry(fill, InkPen, g);
    }

    /// <summary>
    /// The radius grows with the square root of the shown animal count, clamped to 5.5–10 px.
    /// Example: 1 animal gives 5.8, 9 give 8.4, and 25 give 11, clamped to 10.
    /// </summary>
    private static double HerdRadius(HerdMarker h) => Math.Clamp(4.5 + Math.Sqrt(h.Animals.Count) * 1.3, 5.5, 10);

    private void DrawHerds(DrawingContext dc, HuntSession s, List<Rect> labels)
    {
        var selected = s.SelectedAnimal?.Herd;
        double across = MetresAcross;
        bool labelled = ShowLabels && across <= 3500;
        // Draw order is unchanged before changed, then not top-tier before top-tier (false sorts
        // before true), so flagged herds end up on top. The selected herd is skipped here and
        // drawn last, below.
        var drawn = new List<(HerdMarker Marker, Point At, double Radius, AnimalChange Change)>();

        // Changed and top-tier herds are drawn last so they sit on top.
        foreach (var h in _herdMarkers.OrderBy(m => ChangeOf(m.Herd) != AnimalChange.None).ThenBy(m => m.Best.IsTopTier))
        {
            // Skipping it here leaves the selected herd only its emphasised drawing at the end.
            if (ReferenceEquals(h.Herd, selected)) continue;
            var p = HerdScreen(h);
            if (p.X < -20 || p.Y < -20 || p.X > ActualWidth + 20 || p.Y > ActualHeight + 20) continue;

            double r = HerdRadius(h);
            var change = ChangeOf(h.Herd);
            drawn.Add((h, p, r, change));

            if (h.Best.IsTopTier) dc.DrawEllipse(null, TopRingPen, p, r + 2.8, r + 2.8);
            dc.DrawEllipse(SpeciesBrush(h.Herd.Species), InkPen, p, r, r);
            // The count fits only from 6.5 px, which takes at least 3 shown animals (2 give 6.34
            // px). It switches to the larger font at 8 px.
            if (r >= 6.5)
            {
                var count = Txt(h.Animals.Count.ToString(CultureInfo.InvariantCulture), r >= 8 ? 9.5 : 8.5, InkBrush, BoldFace);
                dc.DrawText(count, new Point(p.X - count.Width / 2, p.Y - count.Height / 2));
            }
            // The star, rare badge and change badge look at every animal in the herd, not just the
            // shown ones.
            if (h.Herd.Animals.Any(a => a.IsGreatOne))
                DrawStar(dc, new Point(p.X - r * 0.8, p.Y - r * 0.8));
            if (h.Herd.Animals.Any(a => a.IsRareCoat))
                DrawRareBadge(dc, new Point(p.X - r * 0.8, p.Y + r * 0.8));
            if (change != AnimalChange.None)
                DrawChangeBadge(dc, new Point(p.X + r * 0.75, p.Y - r * 0.75), change);
        }

        // Labels go topmost first, so the visible glyph wins the space. Glyphs drawn earlier that
        // sit within r px on both axes are counted as hidden under it. Example: two herds drawn
        // before this one at nearly the same spot give a "+2" suffix.
        if (labelled)
        {
            // Topmost first, so the label goes to the glyph you can see; hidden ones count as "+n".
            for (int i = drawn.Count - 1; i >= 0; i--)
            {
                var (marker, at, r, change) = drawn[i];
                int under = 0;
                for (int j = 0; j < i; j++)
                    if (Math.Abs(drawn[j].At.X - at.X) < r && Math.Abs(drawn[j].At.Y - at.Y) < r)
                        under++;
                string text = marker.Herd.Species.Name +
                              (change == AnimalChange.Changed ? " · changed" : change == AnimalChange.Queued ? " · change queued" : "") +
                              (under > 0 ? $" +{under}" : "");
                TryLabel(dc, labels, text, new Point(at.X + r + 6, at.Y), change != AnimalChange.None ? Text : TextDim, 9.5, CondensedFace);
            }
        }

        // A selected herd without a location is not drawn.
        if (selected is not null && selected.Location is { } location)
        {
            var at = HerdScreen(MarkerOf(selected), selected);
            if (s.Me is { } me)
            {
                var from = ToScreen(me);
                dc.DrawLine(HaloPen, from, at);
                dc.DrawLine(LeaderPen, from, at);
                var mid = new Point((from.X + at.X) / 2, (from.Y + at.Y) / 2);
                // The distance is to the herd's real location, even when its glyph is drawn
                // offset.
                labels.Add(DrawLabel(dc, Units.Distance(me.DistanceTo(location)), new Point(mid.X + 6, mid.Y), Text, 10.5, true, MonoFace));
            }

            _pulsePen ??= new Pen(_pulseBrush, 1.6);
            // This DrawEllipse overload takes AnimationClocks for both radii, so the pulse ring
            // keeps animating between renders.
            dc.DrawEllipse(null, _pulsePen, at, null, 7, _pulseRadius, 7, _pulseRadius);
            dc.DrawEllipse(null, HaloPen, at, 11, 11);
            dc.DrawEllipse(null, SelectedRingPen, at, 11, 11);
            dc.DrawEllipse(Orange, InkPen, at, 6.5, 6.5);

            var change = ChangeOf(selected);
            if (change != AnimalChange.None)
                DrawChangeBadge(dc, new Point(at.X + 8, at.Y - 8), change);

            // The label describes the selected animal itself, which may not be the herd's best.
            var best = s.SelectedAnimal!;
            labels.Add(DrawLabel(dc,
                $"{best.Species.Name} · {best.Score:0.#} · {best.RankLabel}{(best.IsChanged ? " · changed" : "")}",
                new Point(at.X + 16, at.Y), Text, 11));
        }
    }

    /// <summary>
    /// The badge is a small filled circle; the legend draws it slightly larger at 4.2.
    /// </summary>
    private static void DrawRareBadge(DrawingContext dc, Point c, double r = 3.6) =>
        dc.DrawEllipse(RareBrush, InkPen, c, r, r);

    private static void DrawStar(DrawingContext dc, Point c, double r = 5.5)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // Ten points alternate between the outer radius and 0.45 of it, 36° apart, starting
            // straight up, which gives a five-pointed star.
            for (int i = 0; i < 10; i++)
            {
                double angle = -Math.PI / 2 + i * Math.PI / 5;
                double len = i % 2 == 0 ? r : r * 0.45;
                var p = new Point(c.X + len * Math.Cos(angle), c.Y + len * Math.Sin(angle));
                if (i == 0) ctx.BeginFigure(p, true, true);
                else ctx.LineTo(p, true, false);
            }
        }
        g.Freeze();
        dc.DrawGeometry(StarBrush, InkPen, g);
    }

    private static void DrawChangeBadge(DrawingContext dc, Point c, AnimalChange change, double r = 4.6)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(c.X, c.Y - r), true, true);
            ctx.LineTo(new Point(c.X + r, c.Y), true, false);
            ctx.LineTo(new Point(c.X, c.Y + r), true, false);
            ctx.LineTo(new Point(c.X - r, c.Y), true, false);
        }
        g.Freeze();
        // Changed herds get a filled badge with a light outline. Queued ones get a dark fill with
        // a coloured outline.
        bool done = change == AnimalChange.Changed;
        dc.DrawGeometry(done ? ChangedBrush : InkBrush, done ? WhitePen : ChangedPen, g);
    }

    /// <summary>Draws a track up to a point index, skipping sub-pixel steps and off-screen segments.</summary>
    private void DrawPath(DrawingContext dc, IReadOnlyList<TrackPoint> pts, Func<int, Pen?>? penFor, int upTo = int.MaxValue)
    {
        // At least two points are needed for a segment.
        if (pts.Count < 2) return;
        var view = new Rect(-40, -40, ActualWidth + 80, ActualHeight + 80);
        var prev = ToScreen(pts[0].Map);
        // upTo is an inclusive index. A negative value, as when a replay time comes before the
        // first point, draws nothing.
        int last = Math.Min(pts.Count - 1, upTo);
        for (int i = 1; i <= last; i++)
        {
            var p = ToScreen(pts[i].Map);
            // Steps shorter than 1.2 px (|dx|+|dy|) are skipped without moving prev, so tiny steps
            // build up until they are long enough to draw. Jump points and the last point are
            // never skipped.
            if (Math.Abs(p.X - prev.X) + Math.Abs(p.Y - prev.Y) < 1.2 && !pts[i].Jump && i < last)
                continue;
            // A segment is drawn when either end lies within 40 px of the control. Pen choice
            // goes: jump pen for jump points, then penFor, then WalkPen.
            if (view.Contains(prev) || view.Contains(p))
                dc.DrawLine(pts[i].Jump ? JumpPen : penFor?.Invoke(i) ?? WalkPen, prev, p);
            prev = p;
        }
    }

    private Pen SpeedPen(IReadOnlyList<TrackPoint> pts, int i)
    {
        var a = pts[i - 1];
        var b = pts[i];
        float dt = b.Seconds - a.Seconds;
        // Intervals under 0.05 s count as speed 0, which avoids division by near zero. Speed is
        // horizontal X/Z distance over elapsed seconds.
        double speed = dt < 0.05 ? 0 : Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Z - a.Z) * (b.Z - a.Z)) / dt;
        // Example: 10 units in 2 s is 5 per second, above 2.4 and below 7, so RunPen is used.
        return speed > 7 ? FastPen : speed > 2.4 ? RunPen : WalkPen;
    }

    private void DrawTracks(DrawingContext dc, HuntSession s)
    {
        if (s.Replay is { } replay && replay.Points is { Count: > 1 })
        {
            var now = replay.At(s.ReplayAt);
            // The index of the last replay point at or before the replay head. Without a head the
            // whole replay counts as played.
            int upTo = now is { } cur
                ? replay.Points.FindLastIndex(p => p.Seconds <= cur.Seconds)
                : replay.Points.Count - 1;

            // The whole replay is drawn faintly first, then the played part over it in the
            // stronger pen.
            DrawPath(dc, replay.Points, _ => ReplayTailPen);
            DrawPath(dc, replay.Points, _ => ReplayPen, upTo);

            var start = ToScreen(replay.Points[0].Map);
            dc.DrawEllipse(InkBrush, Frozen(new Pen(ReplayBrush, 1.6)), start, 4, 4);

            if (now is { } head)
            {
                var p = ToScreen(head.Map);
                dc.DrawEllipse(Frozen(new SolidColorBrush(Color.FromArgb(80, 76, 201, 240))), null, p, 12, 12);
                dc.DrawEllipse(ReplayBrush, InkPen, p, 5.5, 5.5);
                // The in-game clock is appended only when the head point has a real hour, not NaN.
                // Elapsed time shows as h:mm:ss.
                string clock = float.IsNaN(head.Hours) ? "" : " · " + Domain.Clock.Format(head.Hours);
                var t = TimeSpan.FromSeconds(head.Seconds);
                if (ShowLabels)
                    DrawLabel(dc, $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}{clock}",
                        new Point(p.X + 10, p.Y - 20), ReplayBrush, 10, true, CondensedFace);
            }
        }

        // The live track is drawn last, coloured segment by segment by speed.
        var track = s.Track;
        if (track.Count > 1)
            DrawPath(dc, track, i => SpeedPen(track, i));
    }

    private void DrawSpots(DrawingContext dc, HuntSession s)
    {
        foreach (var spot in s.Spots)
        {
            var p = ToScreen(spot.Map);
            bool selected = ReferenceEquals(s.SelectedSpot, spot);
            // The pole is 15 px tall. The selected spot gets the white ring pen as its outline,
            // and others the dark halo.
            dc.DrawLine(selected ? SelectedRingPen : HaloPen, new Point(p.X, p.Y), new Point(p.X, p.Y - 15));
            dc.DrawLine(WhitePen, new Point(p.X, p.Y), new Point(p.X, p.Y - 15));

            var flag = new StreamGeometry();
            using (var ctx = flag.Open())
            {
                ctx.BeginFigure(new Point(p.X, p.Y - 15), true, true);
                ctx.LineTo(new Point(p.X + 10, p.Y - 11.5), true, false);
                ctx.LineTo(new Point(p.X, p.Y - 8), true, false);
            }
            flag.Freeze();
            dc.DrawGeometry(selected ? Orange : SpotBrush, InkPen, flag);
            dc.DrawEllipse(InkBrush, null, p, 2, 2);

            // A spot's name is shown when it is selected or, with labels on, when up to 4000 m
            // across.
            if (ShowLabels && (selected || MetresAcross <= 4000))
                DrawLabel(dc, spot.Name, new Point(p.X + 12, p.Y - 18), selected ? Orange : TextDim, 10);
        }
    }

    private void DrawPins(DrawingContext dc, HuntSession s)
    {
        foreach (var pin in s.Pins)
        {
            var p = ToScreen(pin.Position);
            bool selected = s.SelectedAnimal?.Id == pin.AnimalId;

            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // The tip of the teardrop sits on the position. The arc across its top is centred
                // about 11–12.5 px above, which is where HitTestMarker looks for the head.
                ctx.BeginFigure(p, true, true);
                ctx.LineTo(new Point(p.X - 6, p.Y - 11), true, false);
                ctx.ArcTo(new Point(p.X + 6, p.Y - 11), new Size(6.6, 6.6), 0, true, SweepDirection.Clockwise, true, false);
            }
            g.Freeze();
            dc.DrawGeometry(selected ? Orange : Text, InkPen, g);
            dc.DrawEllipse(InkBrush, null, new Point(p.X, p.Y - 12.5), 2.2, 2.2);

            // The selected pin gets no label, since its animal is labelled elsewhere.
            if (ShowLabels && !selected && MetresAcross <= 3000)
                DrawLabel(dc, pin.Label, new Point(p.X + 9, p.Y - 13), TextDim, 10);
        }
    }

    private void DrawHover(DrawingContext dc, HuntSession s)
    {
        switch (_hover)
        {
            // No hover label for the selected herd or zone, which already have one. "Shown" counts
            // the animals in the current feed.
            case HerdMarker h when !ReferenceEquals(h.Herd, s.SelectedAnimal?.Herd):
            {
                var p = HerdScreen(h);
                dc.DrawEllipse(null, HoverPen, p, HerdRadius(h) + 5, HerdRadius(h) + 5);
                int changed = h.Herd.Animals.Count(a => a.IsChanged);
                string text = $"{h.Herd.Label} · {h.Animals.Count} shown · best {h.Best.Score:0.#} ({h.Best.TierLabel})";
                string? coat = h.Herd.Animals.Where(a => a.IsRareCoat).Select(a => a.Coat).FirstOrDefault();
                DrawLabel(dc, text + (coat != null ? " · " + coat : "") + (changed > 0 ? $" · {changed} changed by Deadeye" : ""),
                    new Point(p.X + 16, p.Y), Text, 11);
                break;
            }
            case LiveAnimalMarker live:
            {
                var p = ToScreen(live.At);
                dc.DrawEllipse(null, HoverPen, p, 9, 9);
                string distance = s.Me is { } me ? " · " + Units.Distance(live.At.DistanceTo(me)) : "";
                // Speed above 3 reads as running, above 0.5 as walking, and anything else as calm.
                DrawLabel(dc,
                    $"{live.Name}{distance} · {(live.Speed > 3 ? "running" : live.Speed > 0.5 ? "walking" : "calm")} · right-click to go there",
                    new Point(p.X + 14, p.Y), Text, 11);
                break;
            }
            case ZoneRecord z when !ReferenceEquals(z, s.SelectedZone):
            {
                var p = ToScreen(z.Position);
                DrawLabel(dc, $"{z.Species.Name} · {z.KindLabel} · {z.HoursLabel}", new Point(p.X + 14, p.Y), Text, 11);
                break;
            }
        }
    }

    /// <summary>
    /// Counts markers, i.e. located herds in the current feed, per species. AssignSpeciesColours
    /// counts all snapshot herds, so the legend order can differ from the order of the palette.
    /// </summary>
    private List<(Brush Brush, string Name, int Count)> LegendSpecies() =>
        _herdMarkers
            .GroupBy(h => h.Herd.Species.Name)
            .Select(g => (SpeciesBrush(g.First().Herd.Species), g.Key, g.Count()))
            .OrderByDescending(x => x.Item3)
            .ThenBy(x => x.Item2, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Must match the rows DrawLegend actually draws, or the plate will be the wrong height.
    /// Example: 10 species and no optional rows give 8 + 1 + 1 (top-tier) + 1 (footer) = 11 rows,
    /// so 12 + 176 = 188 px.
    /// </summary>
    private int LegendRows(HuntSession s, int species) =>
        Math.Min(species, LegendMaxSpecies) + (species > LegendMaxSpecies ? 1 : 0) + 1 +
        (s.ChangedCount > 0 ? 1 : 0) +
        (s.LiveAnimals.Count > 0 ? 1 : 0) +
        (_herdMarkers.Any(h => h.Herd.Animals.Any(a => a.IsGreatOne)) ? 1 : 0) +
        (_herdMarkers.Any(h => h.Herd.Animals.Any(a => a.IsRareCoat)) ? 1 : 0) +
        (ShowZones && s.Snapshot.Zones.Count > 0 ? 1 : 0) + 1;

    /// <summary>
    /// With labels off there is no legend, and no label space is reserved for it.
    /// </summary>
    private Rect? LegendRect(HuntSession s)
    {
        if (!ShowLabels) return null;
        var species = LegendSpecies();
        return new Rect(LegendX, LegendY, LegendWidth(s, species), 12 + LegendRows(s, species.Count) * LegendRow);
    }

    /// <summary>
    /// The width is the widest species row or the footer, plus 34 px for the swatch and padding,
    /// and at least 176 px.
    /// </summary>
    private double LegendWidth(HuntSession s, List<(Brush Brush, string Name, int Count)> species)
    {
        double widest = species.Take(LegendMaxSpecies)
            .Select(x => Txt($"{x.Name}  {x.Count}", 10, Text).Width)
            .DefaultIfEmpty(0)
            .Max();
        return Math.Max(176, Math.Max(widest, Txt(LegendFooter(s), 9.5, Text).Width) + 34);
    }

    private static string LegendFooter(HuntSession s) =>
        $"{s.Snapshot.LocatedHerds:N0} of {s.Snapshot.Herds.Count:N0} herds located";

    private void DrawLegend(DrawingContext dc, HuntSession s)
    {
        if (LegendRect(s) is not { } box) return;
        var species = LegendSpecies();
        dc.DrawRoundedRectangle(LabelPlate, RimPen, box, 12, 12);

        double x = box.X + 10;
        // y is the vertical centre of the current row, starting 14 px below the top of the box.
        double y = box.Y + 6 + 8;

        foreach (var sp in species.Take(LegendMaxSpecies))
        {
            dc.DrawEllipse(sp.Brush, InkPen, new Point(x + 5, y), 5, 5);
            var name = Txt(sp.Name, 10, Text);
            dc.DrawText(name, new Point(x + LegendRow, y - name.Height / 2));
            var count = Txt(sp.Count.ToString(CultureInfo.InvariantCulture), 10, TextMuted, MonoFace);
            dc.DrawText(count, new Point(box.Right - 10 - count.Width, y - count.Height / 2));
            y += LegendRow;
        }
        if (species.Count > LegendMaxSpecies)
        {
            var more = Txt($"+{species.Count - LegendMaxSpecies} more species", 9.5, TextMuted);
            dc.DrawText(more, new Point(x + LegendRow, y - more.Height / 2));
            y += LegendRow;
        }

        // The top-tier sample is always drawn, even when no herd has a top-tier animal.
        dc.DrawEllipse(SpeciesPalette[0], InkPen, new Point(x + 5, y), 4, 4);
        dc.DrawEllipse(null, TopRingPen, new Point(x + 5, y), 6.5, 6.5);
        Row("Herd with a top-5% animal");

        if (_herdMarkers.Any(h => h.Herd.Animals.Any(a => a.IsGreatOne)))
        {
            DrawStar(dc, new Point(x + 5, y));
            Row("Herd with a Great One");
        }
        if (_herdMarkers.Any(h => h.Herd.Animals.Any(a => a.IsRareCoat)))
        {
            DrawRareBadge(dc, new Point(x + 5, y), 4.2);
            Row("Herd with a rare coat");
        }

        // A local function that writes a row's text beside the swatch just drawn and moves y down
        // one row.
        void Row(string text)
        {
            var ft = Txt(text, 10, Text);
            dc.DrawText(ft, new Point(x + LegendRow, y - ft.Height / 2));
            y += LegendRow;
        }

        if (s.ChangedCount > 0)
        {
            DrawChangeBadge(dc, new Point(x + 5, y), AnimalChange.Changed);
            Row($"Changed by Deadeye ({s.ChangedCount:N0})");
        }
        if (s.LiveAnimals.Count > 0)
        {
            Diamond(dc, new Point(x + 5, y), LiveDeerBrush);
            Row($"Live animal ({s.LiveAnimals.Count:N0} near you)");
        }
        if (ShowZones && s.Snapshot.Zones.Count > 0)
        {
            // Three small squares 9 px apart, with the text starting at x + 30.
            int n = 0;
            foreach (var style in new[] { DrinkStyle, FeedStyle, RestStyle })
                dc.DrawRoundedRectangle(style.Active, ZoneEdgePen, new Rect(x + n++ * 9 - 1, y - 4, 8, 8), 1.5, 1.5);
            var zones = Txt("Drink · feed · rest zones", 10, Text);
            dc.DrawText(zones, new Point(x + 30, y - zones.Height / 2));
            y += LegendRow;
        }

        var footer = Txt(LegendFooter(s), 9.5, TextMuted);
        dc.DrawText(footer, new Point(x, y - footer.Height / 2));
    }

    private void DrawHud(DrawingContext dc, HuntSession s, double w, double h)
    {
        // Scale bar: the largest round distance that fits in about 110 px.
        double target = 110 / Scale;
        // Picks the largest round distance that fits in 110 px, or 25 m when none does. Example:
        // Scale 0.15 gives a target of 733 m, so 500 m is chosen and the bar is 75 px long.
        double metres = new[] { 25.0, 50, 100, 200, 250, 500, 1000, 2000, 5000 }.LastOrDefault(n => n <= target, 25);
        double px = metres * Scale;
        double x0 = 16, y0 = h - 22;
        dc.DrawRoundedRectangle(LabelPlate, RimPen, new Rect(x0 - 10, y0 - 20, px + 20, 34), 10, 10);
        dc.DrawLine(ScalePen, new Point(x0, y0), new Point(x0 + px, y0));
        dc.DrawLine(ScalePen, new Point(x0, y0 - 4), new Point(x0, y0 + 2));
        dc.DrawLine(ScalePen, new Point(x0 + px, y0 - 4), new Point(x0 + px, y0 + 2));
        dc.DrawText(Txt(metres >= 1000 ? $"{metres / 1000:0} km" : $"{metres:0} m", 10, TextDim, MonoFace),
            new Point(x0, y0 - 16));

        // Compass
        var c = new Point(w - 36, 46);
        // The map is never rotated, so the compass always points up.
        dc.DrawEllipse(LabelPlate, RimPen, c, 19, 19);
        dc.DrawGeometry(Orange, null, Needle(-13));
        dc.DrawGeometry(TextDim, null, Needle(11));
        dc.DrawEllipse(InkBrush, null, c, 1.6, 1.6);
        var north = Txt("N", 9, Text, BoldFace);
        dc.DrawText(north, new Point(c.X - north.Width / 2, c.Y - 31));

        // A local function that builds a frozen triangle from the compass centre to a tip at tipY.
        // A negative value points up.
        StreamGeometry Needle(double tipY)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(c.X, c.Y + tipY), true, true);
                ctx.LineTo(new Point(c.X + 4.5, c.Y), true, false);
                ctx.LineTo(new Point(c.X - 4.5, c.Y), true, false);
            }
            g.Freeze();
            return g;
        }

        // Order matters: a failed read is reported before loading. A null imagery means one thing
        // when the install folder is unknown and another when there is simply no art for the
        // reserve.
        string? status = _imagery switch
        {
            { WorldFailed: true } => "Map art couldn't be read from the game files",
            { Busy: true } => "Loading map…",
            not null => null,
            null when GameDir is null => "Map art: theHunter's install folder wasn't found",
            null => "No map art for this reserve",
        };
        if (status != null)
        {
            var ft = Txt(status, 10, TextDim);
            DrawLabel(dc, status, new Point(w / 2 - ft.Width / 2, 18), TextDim, 10);
        }

        // Cursor readout
        if (_mouse is { } mouse && !_panning)
        {
            // The readout is hidden while panning. It shows world X and Z at the pointer, plus the
            // distance from the player when known.
            var world = ToWorld(mouse);
            string fromYou = s.Me is { } me ? " · " + Units.Distance(world.DistanceTo(me)) + " from you" : "";
            // The teleport hint appears only where the bound command would accept this point.
            string teleport = CanTeleportTo(world) ? " · right-click to teleport" : "";
            var ft = Txt($"{world.X:0} X · {world.Y:0} Z{fromYou}{teleport}", 10.5, TextDim, MonoFace);
            // The plate is anchored to the bottom-right corner and grows to the left with the
            // text.
            var plate = new Rect(w - ft.Width - 24, h - 30, ft.Width + 12, 20);
            dc.DrawRoundedRectangle(LabelPlate, RimPen, plate, 8, 8);
            dc.DrawText(ft, new Point(plate.X + 6, plate.Y + (plate.Height - ft.Height) / 2));
        }
    }
}
