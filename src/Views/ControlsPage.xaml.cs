using System.Windows.Controls;

namespace Deadeye.Views;

/// <summary>The live controls: the animal shows, rodeo, gravity gun, AI hunter, tracers and the hit feed.</summary>
public partial class ControlsPage : UserControl
{
    public ControlsPage() => InitializeComponent();
}
