namespace Deadeye.Controls;

using System;
using System.Windows;
using System.Windows.Media;
using Deadeye.Interop;
using Deadeye.ViewModels;

// Two pictures of the same range.
//
// Left: from above — the floor, the body's path, the last shot, and where the aim
// solution says to look.
// Right: the same aim solution seen from the side — where the round goes, and how
// much it drops against the sight line.
public sealed class RangeView : FrameworkElement
{
  public static readonly DependencyProperty ModelProperty =
    DependencyProperty.Register(nameof(Model), typeof(PracticeRangeViewModel), typeof(RangeView),
      new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
        (d, e) => ((RangeView)d).Hook(e.OldValue as PracticeRangeViewModel, e.NewValue as PracticeRangeViewModel)));

  /// <summary>The range; the set re-subscribes <see cref="PracticeRangeViewModel.Changed"/> from the old
  /// binding to the new, so rebinding a second range cannot leak a handler to the old one.</summary>
  public PracticeRangeViewModel? Model
  {
    get => (PracticeRangeViewModel?)GetValue(ModelProperty);
    set => SetValue(ModelProperty, value);
  }

  private void Hook(PracticeRangeViewModel? old, PracticeRangeViewModel? now)
  {
    if (old is not null) old.Changed -= InvalidateVisual;
    if (now is not null) now.Changed += InvalidateVisual;
  }

  /// <summary>
  /// Each static brush and pen is frozen so it can be shared by every RangeView, on any thread,
  /// without change tracking.
  /// </summary>
  static Brush Frozen(Brush b) { b.Freeze(); return b; }
  static Pen FrozenPen(Color c, double w, double[]? dash = null)
  {
    var p = new Pen(Frozen(new SolidColorBrush(c)), w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
    if (dash is not null) p.DashStyle = new DashStyle(dash, 0);
    p.Freeze();
    return p;
  }

  static readonly Brush Back = Frozen(new SolidColorBrush(Color.FromRgb(14, 14, 14)));
  static readonly Pen Grid = FrozenPen(Color.FromArgb(28, 255, 255, 255), 1);
  static readonly Pen Path = FrozenPen(Color.FromArgb(110, 255, 255, 255), 1.2, [2, 3]);
  static readonly Pen LeadLine = FrozenPen(Color.FromArgb(220, 255, 255, 255), 1.4, [3, 3]);
  static readonly Pen Ring = FrozenPen(Color.FromRgb(255, 255, 255), 2);
  static readonly Pen Sight = FrozenPen(Color.FromArgb(120, 255, 255, 255), 1, [4, 4]);
  static readonly Pen Arc = FrozenPen(Color.FromRgb(255, 255, 255), 1.8);
  static readonly Pen HitPen = FrozenPen(Color.FromRgb(255, 255, 255), 2.2);
  static readonly Pen MissPen = FrozenPen(Color.FromRgb(255, 77, 94), 2.2);
  static readonly Pen Edge = FrozenPen(Color.FromArgb(60, 255, 255, 255), 1);
  static readonly Brush Dot = Frozen(new SolidColorBrush(Color.FromRgb(232, 232, 232)));
  static readonly Brush Muted = Frozen(new SolidColorBrush(Color.FromRgb(140, 140, 140)));
  static readonly Typeface Face = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

  protected override void OnRender(DrawingContext dc)
  {
    double width = ActualWidth, height = ActualHeight;
    dc.DrawRectangle(Back, null, new Rect(0, 0, width, height));

    var m = Model;
    if (m is null || width < 40 || height < 40) return;

    double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
    // Each half stops 6 px short of the divider: 800 wide puts it at 400, with the side view
    // starting at 406.
    double left = Math.Round(width * 0.5);
    DrawAbove(dc, m, new Rect(0, 0, left - 6, height), dpi);
    dc.DrawLine(Edge, new Point(left, 8), new Point(left, height - 8));
    DrawSide(dc, m, new Rect(left + 6, 0, width - left - 6, height), dpi);
  }

  private void Label(DrawingContext dc, string text, Point at, double size, Brush brush, double dpi) =>
    dc.DrawText(new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
      FlowDirection.LeftToRight, Face, size, brush, dpi), at);

  // Bird's-eye: the floor, the body's path around now, the last shot, and — while an aim
  // solution exists — the line from the body to where the round would meet it.
  void DrawAbove(DrawingContext dc, PracticeRangeViewModel m, Rect r, double dpi)
  {
    var range = m.Range;
    var t = m.T;
    var centre = range.Feet(t);
    double scale = Math.Min(r.Width, r.Height) / 20;  // 20 m of floor across the shorter side
    // The view is centred on the body's feet at t. World X runs right, world Z runs up the screen,
    // and world height is dropped.
    Point P(Vec3 v) => new(r.X + r.Width / 2 + (v.X - centre.X) * scale, r.Y + r.Height / 2 - (v.Z - centre.Z) * scale);

    dc.PushClip(new RectangleGeometry(r));

    // The floor, squared in real metres, so "ahead" is something you can see.
    for (double x = Math.Floor((centre.X - 20) / 2) * 2; x <= centre.X + 20; x += 2)
      dc.DrawLine(Grid, P(new Vec3(x, 0, centre.Z - 20)), P(new Vec3(x, 0, centre.Z + 20)));
    // Lines start on an even metre, so the grid stays fixed to the floor as the body moves: centre
    // X 7.3 starts at −14.
    for (double z = Math.Floor((centre.Z - 20) / 2) * 2; z <= centre.Z + 20; z += 2)
      dc.DrawLine(Grid, P(new Vec3(centre.X - 20, 0, z)), P(new Vec3(centre.X + 20, 0, z)));

    for (double u = t - 4; u < t + 4; u += 0.1)
    {
      var a = range.Feet(u);
      var b = range.Feet(u + 0.1);
      // A step over 5 m in 0.1 s is left as a gap rather than drawn as a stroke across the floor.
      if (a.HorizontalDistanceTo(b) < 5)
        dc.DrawLine(Path, P(a), P(b));
    }

    var shot = m.LastShot;
    if (shot is not null)
    {
      var pen = shot.Hit ? HitPen : MissPen;
      var impact = P(shot.Impact); var actual = P(shot.Actual);
      dc.DrawLine(Edge, impact, actual);
      dc.DrawEllipse(Muted, null, actual, 3, 3);
      dc.DrawLine(pen, new Point(impact.X - 5, impact.Y - 5), new Point(impact.X + 5, impact.Y + 5));
      dc.DrawLine(pen, new Point(impact.X - 5, impact.Y + 5), new Point(impact.X + 5, impact.Y - 5));
    }

    var eye = P(centre);

    if (m.Aim is { } aim)
    {
      var index = P(aim.Predicted);
      dc.DrawLine(LeadLine, eye, index);
      // The radius is 0.2 m at world scale plus 4 px, so the ring stays visible however far the
      // view zooms out: at 20 px/m it is 8 px.
      dc.DrawEllipse(null, Ring, index, 0.2 * scale + 4, 0.2 * scale + 4);
    }

    // Where the body is heading.
    var yaw = range.Feet(t + 0.3) - centre;
    // Heading is taken from where the feet will be 0.3 s on. Under 5 cm of travel no tick is
    // drawn, which spares a near-zero divide.
    if (yaw.HorizontalLength > 0.05)
      dc.DrawLine(Ring, eye, new Point(eye.X + yaw.X / yaw.HorizontalLength * 12, eye.Y - yaw.Z / yaw.HorizontalLength * 12));
    dc.DrawEllipse(Dot, null, eye, 5, 5);

    Label(dc, "FROM ABOVE · 2 m grid · you are below", new Point(r.X + 10, r.Y + 8), 11, Muted, dpi);
    dc.Pop();
  }

  void DrawSide(DrawingContext dc, PracticeRangeViewModel m, Rect r, double dpi)
  {
    // Side on: distance along the sight line, height above it. The heights are stretched
    // to fill the panel, because at true scale the drop would barely show; the label
    // gives the metres and the stretch factor.
    var range = m.Range;
    // Without an aim solution the side half stays blank. The clip is not pushed yet, so returning
    // here owes no Pop.
    if (m.Aim is not { } aim) return;
    var setup = range.Setup;
    double distance = aim.Distance;
    var eye = range.Eye;
    var dir = Ballistics.Direction(eye, aim.AimAt);
    // This height range is spread over 80% of the panel: 2.6 × drop + 0.6 m, at least 1.2 m. A 0.5
    // m drop gives 1.9 m.
    double span = Math.Max(1.2, Math.Abs(Ballistics.DropBelowSight(distance, setup)) * 2.6 + 0.6);
    var sightDir = Ballistics.Direction(eye, aim.Predicted);

    // The plot runs to 8% past the target with 18 px of margin each side. A distance under 1 m is
    // treated as 1.
    double X(double along) => r.X + 18 + along / Math.Max(1, distance * 1.08) * (r.Width - 36);
    double Y(double height) => r.Y + r.Height / 2 - height / span * (r.Height * 0.8);

    // How far above the sight line a point sits — NOT its world height, since the sight
    // line is rarely horizontal.
    double AboveSight(Vec3 point)
    {
      var toward = point - eye;
      double along = toward.X * sightDir.X + toward.Y * sightDir.Y + toward.Z * sightDir.Z;
      var passing = eye + sightDir * along;
      return point.Y - passing.Y;
    }

    dc.PushClip(new RectangleGeometry(r));
    dc.DrawLine(Sight, new Point(X(0), Y(0)), new Point(X(distance * 1.08), Y(0)));

    if (setup.ZeroMeters > 0 && setup.ZeroMeters < distance * 1.08)
    {
      dc.DrawLine(Grid, new Point(X(setup.ZeroMeters), r.Y + 24), new Point(X(setup.ZeroMeters), r.Bottom - 24));
      Label(dc, $"zero {setup.ZeroMeters:0} m", new Point(X(setup.ZeroMeters) + 4, r.Bottom - 40), 10.5, Muted, dpi);
    }

    Point? prev = null;
    // The path is sampled at 61 points over the flight time. The arc leaves along dir, toward
    // AimAt, but is plotted against the sight line to Predicted.
    for (int i = 0; i <= 60; i++)
    {
      double seconds = aim.Seconds * i / 60;
      var at = Ballistics.At(eye, dir, seconds, setup);
      double along = (at - eye).Length;
      var p = new Point(X(along), Y(AboveSight(at)));
      if (prev is { } q) dc.DrawLine(Arc, q, p);
      prev = p;
    }

    var hit = new Point(X(distance), Y(0));
    dc.DrawEllipse(null, Ring, hit, 7, 7);
    double hold = aim.Drop;
    // Hold is shown in centimetres with an explicit sign: 0.12 shows +12 and −0.12 shows −12.
    Label(dc, $"{distance:0} m · {aim.Seconds * 1000:0} ms · hold {hold * 100:+0;-0;0} cm",
      new Point(Math.Max(r.X + 10, hit.X - 170), hit.Y + 12), 11.5, Dot, dpi);
    // This is vertical pixels per metre over horizontal pixels per metre, i.e. how much the
    // heights are exaggerated.
    Label(dc, $"FROM THE SIDE · heights stretched ×{r.Height * 0.8 / span / ((r.Width - 36) / Math.Max(1, distance * 1.08)):0}",
      new Point(r.X + 10, r.Y + 8), 11, Muted, dpi);
    dc.Pop();
  }
}
