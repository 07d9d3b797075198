using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Deadeye.ViewModels;

namespace Deadeye.Views;

/// <summary>
/// The overlay over the game: a see-through window across the screen that draws a frame about thirty times a second,
/// shows itself over the linked game while it is in front, and hides when another window is.
/// </summary>
public partial class OverlayWindow : Window
{
    private readonly DispatcherTimer _frames = new() { Interval = TimeSpan.FromMilliseconds(33) };

    public OverlayWindow()
    {
        InitializeComponent();
        (Left, Top, Width, Height) = (0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        _frames.Tick += (_, _) => Draw();
        _frames.Start();
        Closed += (_, _) => _frames.Stop();
    }

    private void Draw()
    {
        if (DataContext is not OverlayViewModel overlay) return;
        if (!overlay.ShowsOver(new WindowInteropHelper(this).EnsureHandle()))
        {
            if (IsVisible) Hide();
            return;
        }
        if (!IsVisible) Show();
        Drawing.Frame = overlay.Frame(ActualWidth, ActualHeight);
    }
}
