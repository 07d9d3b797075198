namespace Deadeye.Controls;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Deadeye.Interop;
using Deadeye.ViewModels;

// The drawings over the game, one frame at a time: lines (trails, tracers, herd headings, the scent cone), herd labels,
// the markers of zones, pins, spots and the Guide, and the trophy tags.
public sealed class OverlayView : FrameworkElement
{
  private OverlayFrame? _frame;

  /// <summary>The frame to draw; null draws nothing.</summary>
  public OverlayFrame? Frame
  {
    get => _frame;
    set { _frame = value; InvalidateVisual(); }
  }

  static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
  static Pen FrozenPen(Color c, double w) { var p = new Pen(Frozen(c), w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; p.Freeze(); return p; }

  static readonly Pen[] Inks =
  [
    FrozenPen(Color.FromRgb(140, 230, 140), 2), FrozenPen(Color.FromRgb(255, 170, 60), 2), FrozenPen(Color.FromRgb(255, 70, 70), 2),
    FrozenPen(Color.FromRgb(255, 240, 150), 2.5), FrozenPen(Color.FromRgb(110, 210, 255), 2.5), FrozenPen(Color.FromArgb(150, 255, 255, 255), 1.2),
  ];
  static readonly Brush[] Tones = [Frozen(Color.FromRgb(235, 235, 235)), Frozen(Color.FromRgb(135, 200, 255)), Frozen(Color.FromRgb(220, 140, 255)), Frozen(Color.FromRgb(255, 210, 60))];
  static readonly Brush[] Kinds = [Frozen(Color.FromRgb(120, 220, 120)), Frozen(Color.FromRgb(110, 210, 255)), Frozen(Color.FromRgb(255, 110, 90)), Frozen(Color.FromRgb(255, 210, 60))];
  static readonly Brush Back = Frozen(Color.FromArgb(170, 10, 12, 16));
  static readonly Brush Muted = Frozen(Color.FromRgb(150, 150, 150));
  static readonly Brush Ink = Frozen(Colors.White);
  static readonly Typeface Face = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

  protected override void OnRender(DrawingContext dc)
  {
    if (_frame is not { } f) return;
    double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
    FormattedText Text(string s, double size, Brush b) => new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, size, b, dpi);

    foreach (var l in f.Lines)
    {
      dc.PushOpacity(Math.Clamp(l.Alpha, 0, 1));
      dc.DrawLine(Inks[(int)l.Ink], new Point(l.X1, l.Y1), new Point(l.X2, l.Y2));
      dc.Pop();
    }
    foreach (var l in f.Labels)
    {
      var t = Text(l.Text, 12, Ink);
      dc.DrawRectangle(Back, null, new Rect(l.X - t.Width / 2 - 6, l.Y - 2, t.Width + 12, t.Height + 4));
      dc.DrawText(t, new Point(l.X - t.Width / 2, l.Y));
    }
    // Each row up is 24 px: the markers' own spacing.
    foreach (var m in f.Markers)
    {
      var brush = m.Kind == MarkerKind.Zone && !m.Active ? Muted : Kinds[(int)m.Kind];
      double y = m.Y - m.Row * 24;
      dc.DrawEllipse(brush, null, new Point(m.X, m.Y), 4, 4);
      var name = Text(m.Name, 13, brush);
      var detail = Text(m.Detail, 11, Ink);
      double w = Math.Max(name.Width, detail.Width);
      dc.DrawRectangle(Back, null, new Rect(m.X + 8, y - 22, w + 10, 24));
      dc.DrawText(name, new Point(m.X + 13, y - 23));
      dc.DrawText(detail, new Point(m.X + 13, y - 10));
    }
    // A tag is TagHeight high and as wide as TrophyXray counts it, centred on its point.
    foreach (var tag in f.Tags)
    {
      double w = TrophyXray.Width(tag);
      dc.DrawRoundedRectangle(Back, null, new Rect(tag.X - w / 2, tag.Y - TrophyXray.TagHeight / 2, w, TrophyXray.TagHeight), 4, 4);
      var t = Text(tag.Text, 12, Tones[(int)tag.Tone]);
      dc.DrawText(t, new Point(tag.X - t.Width / 2, tag.Y - t.Height / 2));
    }
  }
}
