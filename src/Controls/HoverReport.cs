namespace Deadeye.Controls;

using System.Windows;

/// <summary>Reports which tagged element the mouse is over: an element given a <c>Value</c> writes it into its
/// <c>Sink</c> when the mouse enters and -1 when it leaves. <c>Sink</c> binds two-way by default.</summary>
public static class HoverReport
{
  /// <summary>
  /// The callback runs only on a change, so an element whose Value stays at the default −1 is never
  /// hooked and never reports.
  /// </summary>
  public static readonly DependencyProperty ValueProperty =
    DependencyProperty.RegisterAttached("Value", typeof(int), typeof(HoverReport),
      new PropertyMetadata(-1, OnValueChanged));

  public static readonly DependencyProperty SinkProperty =
    DependencyProperty.RegisterAttached("Sink", typeof(int), typeof(HoverReport),
      new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

  private static readonly DependencyProperty HookedProperty =
    DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(HoverReport), new PropertyMetadata(false));

  public static int GetValue(DependencyObject d) => (int)d.GetValue(ValueProperty);
  public static void SetValue(DependencyObject d, int v) => d.SetValue(ValueProperty, v);

  public static int GetSink(DependencyObject d) => (int)d.GetValue(SinkProperty);
  public static void SetSink(DependencyObject d, int v) => d.SetValue(SinkProperty, v);

  // Hooks the mouse handlers once per element, however often its value changes.
  private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d is not UIElement el || (bool)el.GetValue(HookedProperty)) return;
    el.SetValue(HookedProperty, true);
    // Value is read on each enter, so a later change applies from the next hover. With a two-way
    // binding, the Sink write reaches the bound source.
    el.MouseEnter += (_, _) => SetSink(el, GetValue(el));
    el.MouseLeave += (_, _) => SetSink(el, -1);
  }
}
