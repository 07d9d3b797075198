namespace Deadeye.Controls;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media;

// The map is one canvas of markers. Each marker becomes a real peer: its label, its position,
// and an invoke that activates the thing it stands for.
internal sealed class MapViewAutomationPeer(MapView owner) : FrameworkElementAutomationPeer(owner)
{
  private MapView Map => (MapView)Owner;
  protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
  protected override string GetClassNameCore() => nameof(MapView);
  protected override string GetNameCore() => "Reserve map";
  protected override string GetItemStatusCore() => Map.DescribeState();

  /// <summary>
  /// A fresh peer is built for every marker each time the children are asked for, so the tree
  /// always matches the markers the map reports now.
  /// </summary>
  protected override List<AutomationPeer> GetChildrenCore() =>
    [.. Map.EnumerateMarkers().Select(m => new MapMarkerAutomationPeer(Map, this, m.Id, m.Name, m.Target, m.Bounds))];
}

/// <summary>
/// This peer has no element of its own. Its name, id and target are fixed at construction, and only
/// its screen position is worked out on demand.
/// </summary>
internal sealed class MapMarkerAutomationPeer(MapView map, AutomationPeer parent, string id, string name, object? target, Rect local) : AutomationPeer, IInvokeProvider
{
  private readonly MapView _map = map;
  private readonly AutomationPeer _parent = parent;
  private readonly string _id = id, _name = name;
  private readonly object? _target = target;
  private readonly Rect _local = local;

  public void Invoke() => _map.Activate(_target);
  public override object? GetPattern(PatternInterface patternInterface) =>
    patternInterface == PatternInterface.Invoke ? this : null;

  protected override string GetAcceleratorKeyCore() => "";
  protected override string GetAccessKeyCore() => "";
  protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
  protected override string GetAutomationIdCore() => _id;

  protected override Rect GetBoundingRectangleCore()
  {
    // PointToScreen throws on a visual that is not connected to a presentation source, so a map
    // outside any window reports an empty rectangle instead.
    if (PresentationSource.FromVisual(_map) is null)
      return Rect.Empty;

    // _local is in the map's own units; the element it belongs to is wherever MapView is on
    // screen. Transform it here, every time asked — a rectangle cached at construction would
    // keep announcing where the map used to be once the window moves.
    var a = _map.PointToScreen(_local.TopLeft);
    var b = _map.PointToScreen(_local.BottomRight);
    return new Rect(a, b);
  }

  protected override List<AutomationPeer>? GetChildrenCore() => null;
  protected override string GetClassNameCore() => "MapMarker";

  protected override Point GetClickablePointCore()
  {
    var r = GetBoundingRectangleCore();
    // An empty rectangle yields (NaN, NaN), which tells UI Automation the marker has no clickable
    // point.
    return r.IsEmpty ? new Point(double.NaN, double.NaN) : new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
  }

  protected override string GetHelpTextCore() => "";
  protected override string GetItemStatusCore() => "";

  // The id's prefix, so a screen reader can say what KIND of marker this is rather than a
  // bare "button".
  protected override string GetItemTypeCore() => _id.Split(':')[0];
  protected override AutomationPeer? GetLabeledByCore() => null;
  protected override string GetLocalizedControlTypeCore() => "map marker";
  protected override string GetNameCore() => _name;
  protected override AutomationOrientation GetOrientationCore() => AutomationOrientation.None;
  protected override bool HasKeyboardFocusCore() => false;
  protected override bool IsContentElementCore() => true;
  protected override bool IsControlElementCore() => true;
  protected override bool IsEnabledCore() => true;
  protected override bool IsKeyboardFocusableCore() => false;

  protected override bool IsOffscreenCore()
  {
    // This is judged against the map's own area, not the screen, so a marker that is partly inside
    // counts as on screen.
    return _local.Right < 0 || _local.Bottom < 0 || _local.Left > _map.ActualWidth || _local.Top > _map.ActualHeight;
  }
  protected override bool IsPasswordCore() => false;
  protected override bool IsRequiredForFormCore() => false;
  protected override void SetFocusCore() { }
  protected override AutomationPeer GetPeerFromPointCore(Point point) => this;
}
