/*
 * WPF code-behind for the window; the constructor only loads its XAML.
 */
using System.Windows;

namespace Deadeye.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
