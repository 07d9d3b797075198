using System.Windows.Controls;
using Deadeye.ViewModels;

namespace Deadeye.Views;

public partial class CustomizePage : UserControl
{
    public CustomizePage()
    {
        InitializeComponent();
        // The catalog loads and the preview is built while the page shows; hiding lets them go.
        IsVisibleChanged += (_, e) => (DataContext as CustomizeViewModel)?.SetVisible((bool)e.NewValue);
    }
}
