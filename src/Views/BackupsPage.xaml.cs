/*
 * WPF code-behind whose constructor only loads the page's XAML.
 */
using System.Windows.Controls;

namespace Deadeye.Views;

public partial class BackupsPage : UserControl
{
    public BackupsPage() => InitializeComponent();
}
