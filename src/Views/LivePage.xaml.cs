using System.Windows.Controls;

namespace Deadeye.Views;

/// <summary>The live link: whether the game is linked, its money and points, the trophy tour and autopilots, clean view.</summary>
public partial class LivePage : UserControl
{
    public LivePage() => InitializeComponent();
}
