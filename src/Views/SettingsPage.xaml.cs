/*
 * WPF code-behind; the constructor does nothing but load the XAML.
 */
using System.Windows.Controls;

namespace Deadeye.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage() => InitializeComponent();
}
