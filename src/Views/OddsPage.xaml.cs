using System.Windows.Controls;
using Deadeye.ViewModels;

namespace Deadeye.Views;

public partial class OddsPage : UserControl
{
    public OddsPage()
    {
        InitializeComponent();
        // The game's animal types are read the first time the page shows; after that, showing it refreshes the install state.
        IsVisibleChanged += (_, e) =>
        {
            if (!(bool)e.NewValue || DataContext is not OddsViewModel odds) return;
            odds.EnsureLoaded();
            odds.Refresh();
        };
    }
}
