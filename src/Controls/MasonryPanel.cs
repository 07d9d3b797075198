namespace Deadeye.Controls;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

/// <summary>Stacks children in space-filling columns: each child is measured at its column width, then placed in the
/// currently shortest column, which keeps columns level within one child's height.</summary>
public sealed class MasonryPanel : Panel
{
  public static readonly DependencyProperty MinColumnWidthProperty =
    DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(MasonryPanel),
      new FrameworkPropertyMetadata(480d, FrameworkPropertyMetadataOptions.AffectsMeasure));

  public static readonly DependencyProperty MaxColumnsProperty =
    DependencyProperty.Register(nameof(MaxColumns), typeof(int), typeof(MasonryPanel),
      new FrameworkPropertyMetadata(3, FrameworkPropertyMetadataOptions.AffectsMeasure));

  public static readonly DependencyProperty ColumnGapProperty =
    DependencyProperty.Register(nameof(ColumnGap), typeof(double), typeof(MasonryPanel),
      new FrameworkPropertyMetadata(12d, FrameworkPropertyMetadataOptions.AffectsMeasure));

  public double MinColumnWidth { get => (double)GetValue(MinColumnWidthProperty); set => SetValue(MinColumnWidthProperty, value); }

  public int MaxColumns { get => (int)GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }

  public double ColumnGap { get => (double)GetValue(ColumnGapProperty); set => SetValue(ColumnGapProperty, value); }

  /// <summary>How many columns fit: as many as the available width allows at the minimum width, never more than the cap, never
  /// fewer than one. Unbounded or unmeasured width (-> 1).</summary>
  public static int ColumnsFor(double width, double minColumn, int maxColumns, double gap)
  {
    if (double.IsInfinity(width) || double.IsNaN(width) || width <= 0) return 1;
    // n columns need n·min + (n−1)·gap, hence one gap is added on both sides: width 1000, min 480
    // and gap 12 give 1012 / 492 → 2. A minimum below 1 is taken as 1.
    int n = (int)((width + gap) / (Math.Max(1, minColumn) + gap));
    // A cap of zero or less still allows one column.
    return Math.Clamp(n, 1, Math.Max(1, maxColumns));
  }

  /// <summary>
  /// A column must be over half a pixel shorter to win, so near-ties go to the leftmost and
  /// rounding cannot flip placement between measure and arrange.
  /// </summary>
  private static int Shortest(double[] heights) { int k = 0; for (int q = 1; q < heights.Length; q++) if (heights[q] < heights[k] - 0.5) k = q; return k; }

  protected override Size MeasureOverride(Size available)
  {
    int n = ColumnsFor(available.Width, MinColumnWidth, MaxColumns, ColumnGap);
    // This is the width left after the gaps, shared equally: 1000 wide with two columns and gap 12
    // gives 494 each.
    double w = double.IsInfinity(available.Width) ? double.PositiveInfinity : Math.Max(0, (available.Width - ColumnGap * (n - 1)) / n);
    var cols = new double[n];
    double widest = 0;
    // Collapsed children are still measured but take no column. The widest desired width is what
    // gets reported when the width is unbounded.
    foreach (UIElement c in InternalChildren) { c.Measure(new Size(w, double.PositiveInfinity)); if (c.Visibility == Visibility.Collapsed) continue; int k = Shortest(cols); cols[k] += c.DesiredSize.Height; widest = Math.Max(widest, c.DesiredSize.Width); }
    double tall = cols.DefaultIfEmpty(0).Max();
    return new Size(double.IsInfinity(available.Width) ? widest : available.Width, tall);
  }

  protected override Size ArrangeOverride(Size final)
  {
    int n = ColumnsFor(final.Width, MinColumnWidth, MaxColumns, ColumnGap);
    double w = Math.Max(0, (final.Width - ColumnGap * (n - 1)) / n);
    var cols = new double[n];
    foreach (UIElement c in InternalChildren)
    {
      if (c.Visibility == Visibility.Collapsed) { c.Arrange(default); continue; }  // a collapsed child takes no room in any column
      int k = Shortest(cols);
      // Column k starts at k·(w+gap), so 494-wide columns with gap 12 put column 1 at 506.
      c.Arrange(new Rect(k * (w + ColumnGap), cols[k], w, c.DesiredSize.Height));
      cols[k] += c.DesiredSize.Height;
    }
    return final;
  }
}
