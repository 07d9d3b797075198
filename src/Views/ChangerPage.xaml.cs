using System.Windows.Controls;
using Deadeye.ViewModels;

namespace Deadeye.Views;

/// <summary>The Changer; the game's animal data is read the first time the page shows.</summary>
public partial class ChangerPage : UserControl
{
    public ChangerPage()
    {
        InitializeComponent();
        Loaded += (_, _) => (DataContext as ChangerViewModel)?.EnsureLoaded();
    }
}
