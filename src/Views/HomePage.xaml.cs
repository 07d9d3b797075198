/*
 * WPF code-behind; the constructor just loads the page's XAML.
 */
using System.Windows.Controls;

namespace Deadeye.Views;

public partial class HomePage : UserControl
{
    public HomePage() => InitializeComponent();
}
