using System.Windows.Controls;
using Deadeye.ViewModels;

namespace Deadeye.Views;

public partial class PracticeRangePage : UserControl
{
    public PracticeRangePage()
    {
        InitializeComponent();
        // The range's clock runs only while its tab is on screen.
        IsVisibleChanged += (_, e) => (DataContext as PracticeRangeViewModel)?.SetVisible((bool)e.NewValue);
    }
}
