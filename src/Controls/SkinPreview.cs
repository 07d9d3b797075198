/*
 * A WPF control that draws one 3D skin scene twice: an "after" viewport and a "before" viewport
 * stacked in the same grid. The before copy is clipped to the left of a draggable split so the two
 * can be compared side by side. Setting Scene rebuilds both model trees from the scene's groups.
 * The two trees share each group's geometry and transform, but each viewport gets its own image
 * brush per texture set. Texture, finish and highlight changes only swap brush sources or material
 * children, with no rebuild. A transparent input border turns drags and the wheel into yaw, pitch
 * and zoom, and one camera step places both cameras identically so the halves stay aligned.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Deadeye.Domain;
using Deadeye.GameData;

namespace Deadeye.Controls;

public sealed class SkinPreview : Grid
{
    /// <summary>
    /// A Scene change triggers a full rebuild. The other properties call narrower updates that only
    /// touch brushes, materials, the split or the camera.
    /// </summary>
    public static readonly DependencyProperty SceneProperty = DependencyProperty.Register(nameof(Scene), typeof(SkinScene), typeof(SkinPreview),
        new PropertyMetadata(null, (d, _) => ((SkinPreview)d).Rebuild()));
    /// <summary>
    /// Changing a texture list only reassigns ImageSource on brushes that already exist. Entries
    /// beyond the scene's set count are ignored.
    /// </summary>
    public static readonly DependencyProperty AfterTexturesProperty = DependencyProperty.Register(nameof(AfterTextures),
        typeof(IReadOnlyList<ImageSource>), typeof(SkinPreview), new PropertyMetadata(null, (d, _) => ((SkinPreview)d).UpdateTextures()));
    public static readonly DependencyProperty BeforeTexturesProperty = DependencyProperty.Register(nameof(BeforeTextures),
        typeof(IReadOnlyList<ImageSource>), typeof(SkinPreview), new PropertyMetadata(null, (d, _) => ((SkinPreview)d).UpdateTextures()));
    public static readonly DependencyProperty PartFinishesProperty = DependencyProperty.Register(nameof(PartFinishes),
        typeof(IReadOnlyList<SkinFinish>), typeof(SkinPreview), new PropertyMetadata(null, (d, _) => ((SkinPreview)d).UpdateMaterials()));
    /// <summary>
    /// The default of -1 means no part is highlighted, because UpdateMaterials only adds the glow
    /// for a part index of zero or more.
    /// </summary>
    public static readonly DependencyProperty HighlightPartProperty = DependencyProperty.Register(nameof(HighlightPart), typeof(int), typeof(SkinPreview),
        new PropertyMetadata(-1, (d, _) => ((SkinPreview)d).UpdateMaterials()));
    /// <summary>
    /// Lights are built inside Rebuild, so a lighting change rebuilds the whole scene and also
    /// resets the camera view.
    /// </summary>
    public static readonly DependencyProperty LightingProperty = DependencyProperty.Register(nameof(Lighting), typeof(PreviewLighting), typeof(SkinPreview),
        new PropertyMetadata(PreviewLighting.Studio, (d, _) => ((SkinPreview)d).Rebuild()));
    public static readonly DependencyProperty CompareProperty = DependencyProperty.Register(nameof(Compare), typeof(bool), typeof(SkinPreview),
        new PropertyMetadata(false, (d, _) => ((SkinPreview)d).UpdateSplit()));
    /// <summary>
    /// This is a fraction of the control's width. It binds two-way by default so that dragging the
    /// handle writes the new position back to the bound source.
    /// </summary>
    public static readonly DependencyProperty CompareSplitProperty = DependencyProperty.Register(nameof(CompareSplit), typeof(double), typeof(SkinPreview),
        new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((SkinPreview)d).UpdateSplit()));
    /// <summary>
    /// The value itself is never read. Any change resets the camera, so the same value set twice
    /// does nothing the second time.
    /// </summary>
    public static readonly DependencyProperty ResetTokenProperty = DependencyProperty.Register(nameof(ResetToken), typeof(int), typeof(SkinPreview),
        new PropertyMetadata(0, (d, _) => ((SkinPreview)d).ResetView()));
    /// <summary>
    /// Copied straight onto the grid's own Background.
    /// </summary>
    public static readonly DependencyProperty BackdropProperty = DependencyProperty.Register(nameof(Backdrop), typeof(Brush), typeof(SkinPreview),
        new PropertyMetadata(null, (d, e) => ((SkinPreview)d).Background = (Brush?)e.NewValue));
    /// <summary>
    /// Frozen so one instance can be shared by every control; it is a translucent orange emissive
    /// glow.
    /// </summary>
    private static readonly Brush HighlightBrush = Freeze(new SolidColorBrush(Color.FromArgb(64, 255, 150, 60)));

    /// <summary>
    /// Bottom layer. Hit testing is off so that mouse input reaches the input border above it.
    /// </summary>
    private readonly Viewport3D _after = new()
    {
        ClipToBounds = true,
        IsHitTestVisible = false
    };

    /// <summary>
    /// Drawn above the after viewport and clipped by _beforeClip. Only the region left of the split
    /// shows the before render.
    /// </summary>
    private readonly Viewport3D _before = new()
    {
        ClipToBounds = true,
        IsHitTestVisible = false
    };

    /// <summary>
    /// The transparent background makes the whole border hit-testable, so drags anywhere on the
    /// preview orbit the camera.
    /// </summary>
    private readonly Border _input = new()
    {
        Background = Brushes.Transparent,
        Cursor = Cursors.SizeAll
    };

    /// <summary>
    /// Sits above the input border. Because the canvas has no background, clicks on its empty areas
    /// fall through to _input, and only the handle catches them.
    /// </summary>
    private readonly Canvas _splitLayer = new() { IsHitTestVisible = true };

    private readonly System.Windows.Shapes.Rectangle _splitLine = new()
    {
        Width = 2,
        Fill = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
        IsHitTestVisible = false
    };

    private readonly Border _splitHandle = new()
    {
        Width = 30,
        Height = 30,
        CornerRadius = new CornerRadius(15),
        Cursor = Cursors.SizeWE,
        Background = new SolidColorBrush(Color.FromArgb(235, 245, 245, 245)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
        BorderThickness = new Thickness(1),
        Child = new TextBlock
        {
            Text = "‹ ›",
            Foreground = Brushes.Black,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -2, 0, 0)
        }
    };

    private readonly TextBlock _beforeLabel = new()
    {
        Text = "IN GAME NOW",
        Margin = new Thickness(12, 10, 0, 0),
        FontSize = 10.5,
        Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
        IsHitTestVisible = false
    };

    private readonly TextBlock _afterLabel = new()
    {
        Text = "PREVIEW",
        Margin = new Thickness(0, 10, 12, 0),
        FontSize = 10.5,
        HorizontalAlignment = HorizontalAlignment.Right,
        Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
        IsHitTestVisible = false
    };

    /// <summary>
    /// Both cameras share the same settings. UpdateCamera reads the field of view from the after
    /// camera and treats it as the horizontal angle.
    /// </summary>
    private readonly PerspectiveCamera _cameraAfter = new() { FieldOfView = 38 };
    private readonly PerspectiveCamera _cameraBefore = new() { FieldOfView = 38 };
    /// <summary>
    /// Its rectangle is resized in UpdateSplit so the before viewport only covers the left part.
    /// </summary>
    private readonly RectangleGeometry _beforeClip = new();

    /// <summary>
    /// One brush per texture set, indexed by a group's Set value. The after and before arrays are
    /// separate so each side can show different textures.
    /// </summary>
    private ImageBrush[] _afterBrushes = [];
    private ImageBrush[] _beforeBrushes = [];

    /// <summary>
    /// Kept in the same order as scene.Groups. UpdateMaterials pairs them by index, so both lists
    /// must be filled in lockstep.
    /// </summary>
    private readonly List<(GeometryModel3D Model, int Part, MaterialGroup Materials)> _afterModels = [];

    /// <summary>
    /// Yaw and pitch are in degrees. _distance is a zoom multiplier on the computed fit distance,
    /// where 1 means a snug fit.
    /// </summary>
    private double _yaw;
    private double _pitch;
    private double _distance = 1;
    /// <summary>
    /// The last pointer position during an orbit drag, or null when no drag is active.
    /// </summary>
    private Point? _dragFrom;
    private bool _draggingSplit;

    public SkinPreview()
    {
        ClipToBounds = true;
        _before.Clip = _beforeClip;
        _before.Camera = _cameraBefore;
        _after.Camera = _cameraAfter;

        // The order of Children sets the z-order: after, before, input, split layer, then the
        // labels on top.
        Children.Add(_after);
        Children.Add(_before);
        Children.Add(_input);
        _splitLayer.Children.Add(_splitLine);
        _splitLayer.Children.Add(_splitHandle);
        Children.Add(_splitLayer);
        Children.Add(_beforeLabel);
        Children.Add(_afterLabel);

        _input.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click resets the orbit and zoom instead of starting a drag.
            if (e.ClickCount == 2)
            {
                ResetView();
                e.Handled = true;
                return;
            }

            // Capturing the mouse keeps MouseMove events arriving even when the pointer leaves the
            // control mid-drag.
            _dragFrom = e.GetPosition(this);
            _input.CaptureMouse();
            e.Handled = true;
        };
        _input.MouseMove += (_, e) =>
        {
            if (_dragFrom is not { } from || e.LeftButton != MouseButtonState.Pressed) return;

            var to = e.GetPosition(this);
            // The camera turns 0.45° of yaw per pixel, so a 100 px drag to the right lowers yaw by
            // 45°. Pitch is clamped to ±80° so the view direction never becomes parallel to the
            // fixed up vector.
            _yaw -= (to.X - from.X) * 0.45;
            _pitch = Math.Clamp(_pitch + (to.Y - from.Y) * 0.35, -80, 80);
            // Drag movement is applied incrementally, measured from the previous move rather than
            // from the press point.
            _dragFrom = to;
            UpdateCamera();
        };
        _input.MouseLeftButtonUp += (_, _) =>
        {
            _dragFrom = null;
            _input.ReleaseMouseCapture();
        };
        _input.MouseWheel += (_, e) =>
        {
            // One wheel notch of Delta 120 gives 0.999^120 ≈ 0.887, moving about 11% closer;
            // scrolling back reverses it. The zoom stays within 0.35 to 4 times the fit distance.
            _distance = Math.Clamp(_distance * Math.Pow(0.999, e.Delta), 0.35, 4);
            UpdateCamera();
            e.Handled = true;
        };

        _splitHandle.MouseLeftButtonDown += (_, e) =>
        {
            _draggingSplit = true;
            _splitHandle.CaptureMouse();
            e.Handled = true;
        };
        _splitHandle.MouseMove += (_, e) =>
        {
            if (!_draggingSplit || ActualWidth <= 0) return;
            // The fraction is clamped to 0.02–0.98 so the handle stays grabbable. SetCurrentValue
            // keeps any binding on CompareSplit intact.
            SetCurrentValue(CompareSplitProperty, Math.Clamp(e.GetPosition(this).X / ActualWidth, 0.02, 0.98));
        };
        _splitHandle.MouseLeftButtonUp += (_, _) =>
        {
            _draggingSplit = false;
            _splitHandle.ReleaseMouseCapture();
        };
        // A resize moves the split in pixels and changes the aspect ratio used for the camera fit.
        SizeChanged += (_, _) =>
        {
            UpdateSplit();
            UpdateCamera();
        };
        AutomationProperties.SetName(this, "3D preview");
    }

    public SkinScene? Scene
    {
        get => (SkinScene?)GetValue(SceneProperty);
        set => SetValue(SceneProperty, value);
    }

    public IReadOnlyList<ImageSource>? AfterTextures
    {
        get => (IReadOnlyList<ImageSource>?)GetValue(AfterTexturesProperty);
        set => SetValue(AfterTexturesProperty, value);
    }

    public IReadOnlyList<ImageSource>? BeforeTextures
    {
        get => (IReadOnlyList<ImageSource>?)GetValue(BeforeTexturesProperty);
        set => SetValue(BeforeTexturesProperty, value);
    }

    public IReadOnlyList<SkinFinish>? PartFinishes
    {
        get => (IReadOnlyList<SkinFinish>?)GetValue(PartFinishesProperty);
        set => SetValue(PartFinishesProperty, value);
    }

    public int HighlightPart
    {
        get => (int)GetValue(HighlightPartProperty);
        set => SetValue(HighlightPartProperty, value);
    }

    public PreviewLighting Lighting
    {
        get => (PreviewLighting)GetValue(LightingProperty);
        set => SetValue(LightingProperty, value);
    }

    public bool Compare
    {
        get => (bool)GetValue(CompareProperty);
        set => SetValue(CompareProperty, value);
    }

    public double CompareSplit
    {
        get => (double)GetValue(CompareSplitProperty);
        set => SetValue(CompareSplitProperty, value);
    }

    public int ResetToken
    {
        get => (int)GetValue(ResetTokenProperty);
        set => SetValue(ResetTokenProperty, value);
    }

    public Brush? Backdrop
    {
        get => (Brush?)GetValue(BackdropProperty);
        set => SetValue(BackdropProperty, value);
    }

    private void ResetView()
    {
        // ATV subjects get a higher, more angled default view; everything else gets a low view
        // from around 88° yaw.
        if (Scene is { Subject.Item.Kind: SkinKind.Atv })
        {
            _yaw = 35;
            _pitch = 18;
        }
        else
        {
            _yaw = 88;
            _pitch = 6;
        }
        _distance = 1;
        UpdateCamera();
    }

    /// <summary>
    /// Places both cameras on a sphere around scene.Center. The radius is chosen so the subject's
    /// bounds fit the horizontal and vertical fields of view, then scaled by _distance.
    /// </summary>
    private void UpdateCamera()
    {
        if (Scene is not { } scene) return;

        var yaw = _yaw * Math.PI / 180;
        var pitch = _pitch * Math.PI / 180;
        var direction = new Vector3D(Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch), Math.Cos(yaw) * Math.Cos(pitch));
        // Before layout the size is zero, so a 1.6 aspect ratio is assumed.
        var aspect = ActualWidth > 0 && ActualHeight > 0 ? ActualWidth / ActualHeight : 1.6;

        var hFov = _cameraAfter.FieldOfView * Math.PI / 180;
        // Derives the vertical angle from the horizontal one. With 38° and an aspect of 1.6,
        // tan(19°)=0.344 becomes 0.215, giving a vertical field of view of about 24.3°.
        var vFov = 2 * Math.Atan(Math.Tan(hFov / 2) / aspect);
        // Bounds are read as min x, y, z at indices 0–2 and max x, y, z at indices 3–5.
        var bounds = scene.Subject.Bounds;
        var dx = (double)(bounds[3] - bounds[0]);
        var dy = (double)(bounds[4] - bounds[1]);
        var dz = (double)(bounds[5] - bounds[2]);
        // Worked example with dx=2, dz=1, dy=0.5 and aspect 1.6. The horizontal term is
        // 1/0.344≈2.91 and the vertical term is 0.25/0.215≈1.16. The larger one, times the 1.1
        // margin, gives 3.20. Adding half the smaller footprint (0.5) pulls back from the nearer
        // face, for 3.70 × _distance.
        var distance = (1.1 * Math.Max(Math.Max(dx, dz) / 2 / Math.Tan(hFov / 2), dy / 2 / Math.Tan(vFov / 2))
            + Math.Min(dx, dz) / 2) * _distance;
        var position = scene.Center + direction * distance;

        foreach (var camera in new[] { _cameraAfter, _cameraBefore })
        {
            camera.Position = position;
            camera.LookDirection = scene.Center - position;
            camera.UpDirection = new Vector3D(0, 1, 0);
            // The near and far planes scale with distance, so depth precision holds at any zoom
            // level.
            camera.NearPlaneDistance = distance * 0.02;
            camera.FarPlaneDistance = distance * 10;
        }
    }

    /// <summary>
    /// Called once per viewport so each tree gets its own light group. The default branch covers
    /// Studio and any other value.
    /// </summary>
    private Model3DGroup Lights()
    {
        var group = new Model3DGroup();
        switch (Lighting)
        {
            case PreviewLighting.Daylight:
                group.Children.Add(new AmbientLight(Color.FromRgb(84, 92, 108)));
                group.Children.Add(new DirectionalLight(Color.FromRgb(255, 244, 222), new Vector3D(-0.35, -0.85, -0.4)));
                group.Children.Add(new DirectionalLight(Color.FromRgb(70, 84, 110), new Vector3D(0.5, 0.3, 0.6)));
                break;
            case PreviewLighting.Shade:
                group.Children.Add(new AmbientLight(Color.FromRgb(58, 64, 60)));
                group.Children.Add(new DirectionalLight(Color.FromRgb(120, 132, 118), new Vector3D(-0.2, -0.9, -0.3)));
                break;
            default:
                group.Children.Add(new AmbientLight(Color.FromRgb(70, 70, 74)));
                group.Children.Add(new DirectionalLight(Color.FromRgb(230, 230, 230), new Vector3D(-0.5, -0.55, -0.65)));
                group.Children.Add(new DirectionalLight(Color.FromRgb(110, 110, 118), new Vector3D(0.7, -0.15, 0.4)));
                group.Children.Add(new DirectionalLight(Color.FromRgb(120, 120, 120), new Vector3D(0.1, 0.4, 0.9)));
                break;
        }
        return group;
    }

    /// <summary>
    /// Discards both model trees and rebuilds them from Scene. With no scene, the brush arrays are
    /// emptied so later texture updates loop over nothing.
    /// </summary>
    private void Rebuild()
    {
        _after.Children.Clear();
        _before.Children.Clear();
        _afterModels.Clear();

        if (Scene is not { } scene)
        {
            _afterBrushes = _beforeBrushes = [];
            return;
        }

        var sets = scene.Subject.Sets.Count;
        // Brushes are created before any model so that groups can refer to them by set index.
        _afterBrushes = [.. Enumerable.Range(0, sets).Select(_ => NewBrush())];
        _beforeBrushes = [.. Enumerable.Range(0, sets).Select(_ => NewBrush())];

        var afterGroup = Lights();
        var beforeGroup = Lights();
        foreach (var group in scene.Groups)
        {
            // A single transform object is shared by the after and before models of a group.
            var transform = new MatrixTransform3D(group.Transform);

            var afterMaterials = new MaterialGroup();
            // BackMaterial uses the same group so that faces seen from behind are shaded too. The
            // children of afterMaterials stay empty until UpdateMaterials fills them.
            var afterModel = new GeometryModel3D(group.Geometry, afterMaterials) { BackMaterial = afterMaterials };
            afterModel.Transform = transform;
            afterGroup.Children.Add(afterModel);
            // The part index is recorded here so finishes and the highlight can be applied later
            // without a rebuild.
            _afterModels.Add((afterModel, group.Part, afterMaterials));

            var beforeMaterials = new MaterialGroup();
            // The before side only ever gets a diffuse texture, with no finish or highlight.
            // Groups with a negative Set are shown dim grey.
            beforeMaterials.Children.Add(new DiffuseMaterial(group.Set >= 0 ? _beforeBrushes[group.Set] : Brushes.DimGray));
            var beforeModel = new GeometryModel3D(group.Geometry, beforeMaterials) { BackMaterial = beforeMaterials };
            beforeModel.Transform = transform;
            beforeGroup.Children.Add(beforeModel);
        }

        _after.Children.Add(new ModelVisual3D { Content = afterGroup });
        _before.Children.Add(new ModelVisual3D { Content = beforeGroup });

        // These steps run after both trees exist: fill textures, then after materials, then set
        // the initial camera, then show or hide the split.
        UpdateTextures();
        UpdateMaterials();
        ResetView();
        UpdateSplit();
    }

    /// <summary>
    /// An absolute 0–1 viewport with tiling maps one texture-coordinate unit to one copy of the
    /// image, so coordinates outside 0–1 repeat the texture.
    /// </summary>
    private static ImageBrush NewBrush() => new()
    {
        ViewportUnits = BrushMappingMode.Absolute,
        Viewport = new Rect(0, 0, 1, 1),
        TileMode = TileMode.Tile
    };

    /// <summary>
    /// Each brush takes the texture at the same index. A missing or too-short list leaves a brush
    /// without an image.
    /// </summary>
    private void UpdateTextures()
    {
        for (var i = 0; i < _afterBrushes.Length; i++)
            _afterBrushes[i].ImageSource = AfterTextures is { } a && i < a.Count ? a[i] : null;
        for (var i = 0; i < _beforeBrushes.Length; i++)
            _beforeBrushes[i].ImageSource = BeforeTextures is { } b && i < b.Count ? b[i] : null;
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Rebuilds each after model's material stack in place: a diffuse texture, a specular layer for
    /// the part's finish, and an emissive glow when the part is highlighted.
    /// </summary>
    private void UpdateMaterials()
    {
        if (Scene is not { } scene) return;

        for (var i = 0; i < _afterModels.Count && i < scene.Groups.Count; i++)
        {
            var (_, part, materials) = _afterModels[i];
            var group = scene.Groups[i];
            materials.Children.Clear();
            materials.Children.Add(new DiffuseMaterial(group.Set >= 0 && group.Set < _afterBrushes.Length
                ? _afterBrushes[group.Set]
                : Brushes.DimGray));

            // Parts outside the finish list, or with a negative index, use the enum's default
            // value, which goes through the same switch.
            var finish = part >= 0 && PartFinishes is { } f && part < f.Count ? f[part] : default;
            // Power sets how tight the specular highlight is, and fill sets its grey brightness.
            // Chrome, for example, gives a bright 235 grey at power 90, while any finish not
            // listed gets only a faint sheen of 18.
            var (power, fill) = finish switch
            {
                SkinFinish.Chrome => (90.0, (byte)235),
                SkinFinish.HighGloss => (110.0, (byte)225),
                SkinFinish.Neon => (40.0, (byte)110),
                SkinFinish.Candy => (85.0, (byte)200),
                SkinFinish.Pearl => (45.0, (byte)150),
                SkinFinish.Gloss => (70.0, (byte)150),
                SkinFinish.Blued => (50.0, (byte)150),
                SkinFinish.Metallic => (45.0, (byte)140),
                SkinFinish.Brushed => (30.0, (byte)120),
                SkinFinish.Carbon => (55.0, (byte)110),
                SkinFinish.Satin => (25.0, (byte)70),
                SkinFinish.Walnut => (20.0, (byte)55),
                SkinFinish.Original => (30.0, (byte)60),
                _ => (8.0, (byte)18)
            };
            materials.Children.Add(new SpecularMaterial(
                new SolidColorBrush(Color.FromRgb(fill, fill, fill)), power));

            // A part with a negative index can never match, so a HighlightPart of -1 highlights
            // nothing.
            if (part >= 0 && part == HighlightPart)
                materials.Children.Add(new EmissiveMaterial(HighlightBrush));
        }
    }

    /// <summary>
    /// Shows the before viewport, labels and handle only in compare mode with a scene loaded. It
    /// then moves the clip, line and handle to the split position.
    /// </summary>
    private void UpdateSplit()
    {
        var show = Compare && Scene is not null;
        _before.Visibility = _beforeLabel.Visibility = _afterLabel.Visibility =
            _splitLayer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show || ActualWidth <= 0) return;

        // For example, at 800 px wide with a split of 0.5, the clip covers 0–400. The 2 px line
        // starts at 399 and the 30 px handle at 385, both centred on 400, and the handle sits at
        // mid-height.
        var split = ActualWidth * CompareSplit;
        _beforeClip.Rect = new Rect(0, 0, split, ActualHeight);
        _splitLine.Height = ActualHeight;
        Canvas.SetLeft(_splitLine, split - 1);
        Canvas.SetLeft(_splitHandle, split - 15);
        Canvas.SetTop(_splitHandle, ActualHeight / 2 - 15);
    }

    /// <summary>
    /// Renders a scene offscreen into a frozen 96-DPI bitmap using a temporary control that is
    /// never shown. Compare stays false, so only the after render appears.
    /// </summary>
    public static BitmapSource Snapshot(SkinScene scene, IReadOnlyList<ImageSource> textures, int width, int height)
    {
        var preview = new SkinPreview { Width = width, Height = height, Scene = scene, AfterTextures = textures };
        // An explicit measure, arrange and layout pass gives the detached control a real size
        // before it is rendered.
        preview.Measure(new Size(width, height));
        preview.Arrange(new Rect(0, 0, width, height));
        preview.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(preview);
        bitmap.Freeze();
        // Clearing Scene empties the temporary control's model trees once the pixels have been
        // captured.
        preview.Scene = null;
        return bitmap;
    }
}
