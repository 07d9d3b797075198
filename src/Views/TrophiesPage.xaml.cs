/*
 * WPF code-behind whose constructor only loads the page's markup.
 */
using System.Windows.Controls;

namespace Deadeye.Views;

public partial class TrophiesPage : UserControl
{
    public TrophiesPage() => InitializeComponent();
}
