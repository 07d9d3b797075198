/*
 * WPF code-behind whose constructor only loads the page's XAML.
 */
using System.Windows.Controls;

namespace Deadeye.Views;

public partial class HunterPage : UserControl
{
    public HunterPage() => InitializeComponent();
}
