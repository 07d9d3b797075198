using System.Windows;
using System.Windows.Controls;
using Deadeye.Domain;
using Deadeye.GameData;
using Deadeye.ViewModels;

namespace Deadeye.Views;

/// <summary>The map over the session, with the side panel of what is selected, the planner and the pins.</summary>
public partial class MapPage : UserControl
{
    public MapPage() => InitializeComponent();

    private HuntSession? Session => DataContext as HuntSession;

    private void OnTogglePin(object sender, RoutedEventArgs e)
    {
        if (Session?.SelectedAnimal is { } animal) Session.TogglePin(animal);
    }

    private void OnRemovePin(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is PinRecord pin) Session?.RemovePin(pin);
    }
}
