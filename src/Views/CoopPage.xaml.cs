/*
 * WPF code-behind; the constructor does nothing but load the XAML.
 */
using System.Windows.Controls;

namespace Deadeye.Views;

public partial class CoopPage : UserControl
{
    public CoopPage() => InitializeComponent();
}
